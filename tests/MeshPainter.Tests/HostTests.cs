/*
 * Drives the plug-in end to end through a console host. Start sets up the settings file next to
 * the plug-in assembly, redirects Console output to a buffer and loads the plug-in. Type feeds
 * lines one at a time to RhinoHost.Execute and returns what that call printed. The assertions read
 * the brush settings, the printed text, the saved JSON and vertex colours parsed from the What
 * command. Dispose shuts the host down and restores the console writer, so each test starts from a
 * fresh load.
 */
using System;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.UI;
using Xunit;

namespace MeshPainter.Tests
{
    // Each test loads the plug-in into the console host stand-in and types lines into it.
    public class HostTests : IDisposable
    {
        /// <summary>
        /// The settings file and grid.3dm are both expected in the folder of the built plug-in
        /// assembly.
        /// </summary>
        private static readonly string PlugInPath = typeof(MeshPainterPlugIn).Assembly.Location;
        private static readonly string Folder = Path.GetDirectoryName(PlugInPath);
        private static readonly string SettingsPath = Path.Combine(Folder, "MeshPainter.settings.json");
        /// <summary>
        /// Captured before Start redirects output, so Dispose can put the real writer back.
        /// </summary>
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _output = new StringWriter();

        /// <summary>
        /// Read through Instance on each use, so it reflects the plug-in that is currently loaded.
        /// </summary>
        private static BrushSettings Brush => MeshPainterPlugIn.Instance.BrushSettings;

        private void Start(string settingsJson = null, bool dark = false)
        {
            // Deleting first means a null argument leaves no file, so Load must fall back to
            // defaults rather than reading a file left by an earlier test.
            File.Delete(SettingsPath);
            if (settingsJson != null) File.WriteAllText(SettingsPath, settingsJson);
            // Redirected before loading so that messages printed during load, such as a settings
            // failure or the panel registration, land in _output.
            Console.SetOut(_output);
            Assert.True(RhinoHost.Load(PlugInPath, dark));
        }

        // Starts a session on the selected grid mesh (vertices 5 apart, 0,0 to 20,10).
        private void StartPainting()
        {
            Start();
            Assert.Contains("Painting mode active", Type("Open " + Path.Combine(Folder, "grid.3dm"), "SelAll", "MeshPaint", "Click Pick Mesh"));
        }

        // Types the lines, prompt answers among them, and returns what the host printed.
        private string Type(params string[] lines)
        {
            // Clearing makes the result hold only this call's output. Load messages are gone after
            // the first Type, which is why the load tests read _output directly instead.
            _output.GetStringBuilder().Clear();
            // Prompt answers are simply later lines of this same input, so each one must follow
            // the line that asks for it.
            Console.SetIn(new StringReader(string.Join("\n", lines)));
            string line;
            while ((line = Console.ReadLine()) != null) RhinoHost.Execute(line);
            return _output.ToString();
        }

        // The ARGB hex of a grid vertex as What prints it; null when the mesh has no colours.
        private string VertexColor(int vertex) =>
            Type("What").Split('\n').FirstOrDefault(l => l.StartsWith($"Object 1 vertex {vertex} "))?.Trim().Split('#')[1];

        public void Dispose()
        {
            RhinoHost.Shutdown();
            Console.SetOut(_console);
        }

        /// <summary>
        /// The expected red of 0.2 shows that the Color array's first element is alpha. A
        /// two-element Color array leaves every field at its default, even the valid Feather and
        /// Radius. An empty message makes the Contains check pass in any case.
        /// </summary>
        [Theory]
        [InlineData(null, 1f, 5.0, 0.3, "")]
        [InlineData("{\"Color\":[1,0.2,0.4,0.8],\"Feather\":0.5,\"Opacity\":1,\"Radius\":2}", 0.2f, 2.0, 0.5, "")]
        [InlineData("{\"Color\":[1,0.2],\"Feather\":0.5,\"Opacity\":1,\"Radius\":2}", 1f, 5.0, 0.3, "")]
        [InlineData("{\"Color\":[1,0.2", 1f, 5.0, 0.3, "[MeshPainter] Failed to load settings")]
        public void Load_ReadsSettingsFileElseDefaults(string json, float red, double radius, double feather, string message)
        {
            Start(json);
            Assert.Equal(red, Brush.Color.R);
            Assert.Equal(radius, Brush.Radius);
            Assert.Equal(feather, Brush.Feather);
            Assert.Contains(message, _output.ToString());
        }

        [Theory]
        [InlineData(false, "MeshPainter.Icon.png")]
        [InlineData(true, "MeshPainter.Icon-darkmode.png")]
        public void Load_RegistersPanelWithIconOfTheme(bool dark, string icon)
        {
            Start(dark: dark);
            Assert.Contains($"Panel \"Mesh Painter\" registered with icon {icon}", _output.ToString());
        }

        [Fact]
        public void Shutdown_StopsPaintingAndSavesSettings()
        {
            StartPainting();
            // Radius is set directly, not through the panel, so a saved 9 can only come from the
            // save in Shutdown.
            Brush.Radius = 9;
            RhinoHost.Shutdown();
            Assert.Contains("\"Radius\":9", File.ReadAllText(SettingsPath));
            // After shutdown, ] reaches Rhino, which shows the hotkey handling has stopped.
            Assert.Contains("Rhino gets key ]", Type("Key ]"));
        }

        [Fact]
        public void MeshPaint_OpensPanelShowingBrush()
        {
            Start();
            var output = Type("MeshPaint");
            Assert.IsType<MeshPainterPanel>(Panels.GetPanel(MeshPainterPanel.PanelId));
            Assert.Contains("Radius  5", output);
        }

        [Fact]
        public void PanelChange_SetsBrushSavesFileAndRaisesSettingsChanged()
        {
            Start();
            Type("MeshPaint");
            BrushSettings raised = null;
            ((MeshPainterPanel)Panels.GetPanel(MeshPainterPanel.PanelId)).SettingsChanged += s => raised = s;
            // #3366CC has a red byte of 0x33, which is 51/255 = 0.2. The saved array therefore
            // starts with alpha 1 and then 0.2.
            Type("Set Radius 7", "Set Color #3366CC");
            Assert.Equal(7, Brush.Radius);
            Assert.Equal(0.2f, Brush.Color.R);
            Assert.Equal(7, raised.Radius);
            var saved = File.ReadAllText(SettingsPath);
            Assert.Contains("\"Color\":[1,0.2", saved);
            Assert.Contains("\"Radius\":7", saved);
        }

        [Theory]
        [InlineData(true, "", true)]
        [InlineData(false, "1", true)]
        [InlineData(false, "", false)]
        public void PickMesh_StartsOnSelectedOrPickedMeshOnly(bool select, string answer, bool starts)
        {
            Start();
            Type("Open " + Path.Combine(Folder, "grid.3dm"), select ? "SelAll" : "", "MeshPaint");
            var output = Type("Click Pick Mesh", answer);
            Assert.Equal(!select, output.Contains("Select mesh to paint:"));
            Assert.Equal(starts, output.Contains("Painting mode active"));
            // A click at 0,0 paints vertex 0 only when a session started; otherwise What reports
            // no colours, so VertexColor gives null.
            Type("MouseDown 0 0", "MouseUp 0 0");
            Assert.Equal(starts ? "FFFFA400" : null, VertexColor(0));
        }

        [Fact]
        public void Drag_PaintsWithFalloffShowsRingsAndAltDragErases()
        {
            StartPainting();
            var output = Type("MouseDown 0 0", "MouseMove 1 0", "MouseUp 1 0");
            Assert.Contains("Circle centre 1,0,0 radius 5 color #FFFFA400 thickness 2", output);
            // The inner ring is radius × (1 − feather) = 5 × 0.7 = 3.5.
            Assert.Contains("Circle centre 1,0,0 radius 3.5 color #FFFFA400 thickness 1", output);
            Assert.Equal("FFFFA400", VertexColor(0));
            // Vertex 1 gets a partial blend between brush colour and white, and vertex 2 stays
            // untouched.
            Assert.DoesNotContain(VertexColor(1), new[] { "FFFFA400", "FFFFFFFF" });
            Assert.Equal("FFFFFFFF", VertexColor(2));
            Type("MouseDown 0 0 alt", "MouseUp 0 0");
            Assert.Equal("FFFFFFFF", VertexColor(0));
        }

        [Fact]
        public void Hotkeys_ChangeRadiusAndFeatherSaveAndShowInPanel()
        {
            StartPainting();
            // ] adds 0.5 to the radius (5 → 5.5) and ctrl+] adds 0.05 to the feather (0.3 → 0.35).
            // [ and ctrl+[ undo these steps.
            var output = Type("Key ]", "Key ctrl+]");
            Assert.Equal(5.5, Brush.Radius);
            // Compared to 9 decimals because 0.3 + 0.05 is not exact in floating point.
            Assert.Equal(0.35, Brush.Feather, 9);
            Assert.Contains("Radius  5.5", output);
            Assert.Contains("Feather  0.35", output);
            Assert.Contains("\"Radius\":5.5", File.ReadAllText(SettingsPath));
            Type("Key [", "Key ctrl+[");
            Assert.Equal(5.0, Brush.Radius);
            Assert.Equal(0.3, Brush.Feather, 9);
        }

        [Fact]
        public void Hotkeys_KeepRangesAndPassOnOtherKeysAndKeysForFocusedFieldOrOtherApplication()
        {
            StartPainting();
            Type("Set Feather 0.98", "Set Radius 0.4");
            // Straight after Set, the key passes on to Rhino and the radius stays 0.4.
            Assert.Contains("Rhino gets key [", Type("Key ["));
            Assert.Equal(0.4, Brush.Radius);
            // A click off the mesh puts the keys back to the brush. 0.4 − 0.5 clamps to 0.1, and
            // 0.98 + 0.05 clamps to 1.
            Type("MouseDown 30 30", "Key [", "Key ctrl+]");
            Assert.Equal(0.1, Brush.Radius);
            Assert.Equal(1.0, Brush.Feather);
            // 0.02 − 0.05 clamps to 0.
            Type("Set Feather 0.02", "MouseDown 30 30", "Key ctrl+[");
            Assert.Equal(0.0, Brush.Feather);
            Assert.Contains("Rhino gets key x", Type("Key x"));
            // With another application in front, ] goes to it and the radius stays 0.1.
            Assert.Contains("Another application gets key ]", Type("Front other", "Key ]"));
            Assert.Equal(0.1, Brush.Radius);
        }

        [Fact]
        public void Esc_EndsSession()
        {
            StartPainting();
            // After Esc the click paints nothing, so vertex 0 has no colour.
            Type("Key esc", "MouseDown 0 0", "MouseUp 0 0");
            Assert.Null(VertexColor(0));
        }

        [Theory]
        [InlineData("No", "FFFFA400")]
        [InlineData("Yes", null)]
        public void ClearColors_RemovesVertexColorsAfterYes(string answer, string color)
        {
            StartPainting();
            Type("MouseDown 0 0", "MouseUp 0 0");
            // Only Yes clears; No keeps the painted colour.
            Assert.Contains("Clear all painted vertex colors on the active mesh?", Type("Click Clear Colors", answer));
            Assert.Equal(color, VertexColor(0));
        }

        [Fact]
        public void ClearColors_WithoutSessionSaysSo()
        {
            Start();
            Type("MeshPaint");
            // Even after a Yes answer, clearing needs a picked mesh.
            Assert.Contains("[MeshPainter] No active paint mesh to clear.", Type("Click Clear Colors", "Yes"));
        }
    }
}
