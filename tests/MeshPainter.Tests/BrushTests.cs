/*
 * Checks MeshPaintCommand.ApplyBrush on a row of three vertices with the brush centred on the
 * first, checks the BrushSettings save and load round trip through an ArchivableDictionary, and
 * checks what the plug-in assembly's entry point prints. Each brush test builds its own mesh from
 * Row, so no state is shared between tests; the last test swaps the process-wide Console.Out and
 * puts it back.
 */
using System;
using System.IO;
using Rhino.Collections;
using Rhino.Display;
using Rhino.Geometry;
using Xunit;
using Color = System.Drawing.Color;

namespace MeshPainter.Tests
{
    public class BrushTests
    {
        /// <summary>
        /// An opaque pure red brush with feather 0.3 and full opacity, so a vertex under the centre
        /// should come out exactly red.
        /// </summary>
        private static BrushSettings Red(double radius) =>
            new BrushSettings { Color = new Color4f(1f, 0f, 0f, 1f), Radius = radius, Feather = 0.3, Opacity = 1.0 };

        // Vertices at x = 0 (the hit), 3 (inside a radius of 5) and 6 (beyond it).
        private static Mesh Row(Color? fill)
        {
            var mesh = new Mesh();
            for (int x = 0; x <= 6; x += 3) mesh.Vertices.Add(x, 0, 0);
            if (fill.HasValue) mesh.VertexColors.CreateMonotoneMesh(fill.Value);
            return mesh;
        }

        [Fact]
        public void ApplyBrush_ColoursHitFullyFallsOffAndLeavesVerticesBeyondRadius()
        {
            // With the hit at the origin and radius 5, vertex 0 is at distance 0 (full red),
            // vertex 1 at 3 (inside, so a blue and red mix that is neither colour) and vertex 2 at
            // 6 (beyond, so still blue).
            var mesh = MeshPaintCommand.ApplyBrush(Row(Color.Blue), Point3d.Origin, Red(5));
            Assert.Equal(Color.Red.ToArgb(), mesh.VertexColors[0].ToArgb());
            Assert.NotEqual(Color.Blue.ToArgb(), mesh.VertexColors[1].ToArgb());
            Assert.NotEqual(Color.Red.ToArgb(), mesh.VertexColors[1].ToArgb());
            Assert.Equal(Color.Blue.ToArgb(), mesh.VertexColors[2].ToArgb());
        }

        [Fact]
        public void ApplyBrush_EraseGoesTowardWhite()
        {
            var mesh = MeshPaintCommand.ApplyBrush(Row(Color.Blue), Point3d.Origin, Red(5), erase: true);
            Assert.Equal(Color.White.ToArgb(), mesh.VertexColors[0].ToArgb());
        }

        [Theory]
        [InlineData(0.0)]
        [InlineData(-1.0)]
        public void ApplyBrush_RadiusZeroOrLessChangesNothing(double radius)
        {
            // A radius of 0 or -1 must leave every vertex its original blue.
            var mesh = MeshPaintCommand.ApplyBrush(Row(Color.Blue), Point3d.Origin, Red(radius));
            Assert.All(mesh.VertexColors.ToARGBArray(), c => Assert.Equal(Color.Blue.ToArgb(), c));
        }

        [Fact]
        public void ApplyBrush_FirstDabOnUncolouredMeshLeavesTheRestOpaqueWhite()
        {
            // The mesh starts with no vertex colours, so vertex 2, beyond the radius, is expected
            // to come out opaque white rather than keep no colour.
            var mesh = MeshPaintCommand.ApplyBrush(Row(null), Point3d.Origin, Red(5));
            Assert.Equal(Color.Red.ToArgb(), mesh.VertexColors[0].ToArgb());
            Assert.Equal(Color.White.ToArgb(), mesh.VertexColors[2].ToArgb());
        }

        [Fact]
        public void BrushSettings_SaveThenLoadGivesSameBrush_LoadWithoutRadiusGivesNull()
        {
            var saved = new BrushSettings { Color = new Color4f(0.2f, 0.4f, 0.6f, 0.8f), Radius = 7, Feather = 0.45, Opacity = 0.5 };
            var dict = new ArchivableDictionary();
            saved.Save(dict);
            var loaded = BrushSettings.Load(dict);
            // Floats are compared exactly, so the save and load path must not round the colour
            // channels.
            Assert.Equal(new[] { 0.2f, 0.4f, 0.6f, 0.8f }, new[] { loaded.Color.R, loaded.Color.G, loaded.Color.B, loaded.Color.A });
            Assert.Equal(new[] { 7, 0.45, 0.5 }, new[] { loaded.Radius, loaded.Feather, loaded.Opacity });
            // Without the "radius" entry, Load is expected to give null rather than a brush with a
            // default radius.
            dict.Remove("radius");
            Assert.Null(BrushSettings.Load(dict));
        }

        [Fact]
        public void DescriptionTypeLister_PrintsEachNameOnItsOwnLine()
        {
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            // Runs the plug-in assembly's entry point with output captured; the finally restores
            // Console.Out even if the call throws, so later tests still print to the console.
            try { typeof(MeshPainterPlugIn).Assembly.EntryPoint.Invoke(null, null); }
            finally { Console.SetOut(console); }
            // The entry point is expected to print each DescriptionType name on its own line;
            // newlines are turned into spaces so the test can compare against one string.
            Assert.Equal("Organization Address Country Phone WebSite Email UpdateUrl Fax Icon",
                output.ToString().Trim().Replace(Environment.NewLine, " "));
        }
    }
}
