using Rhino;
using Rhino.Display;
using Rhino.UI;

namespace MeshPainter
{
    public class PaintConduit : DisplayConduit
    {
        // Brush hit point; null when the cursor is off the mesh (no visual feedback then).
        public Rhino.Geometry.Point3d? HitPoint { get; set; }

        public double Radius { get; set; }
        public double Feather { get; set; }

        // The brush color, used for both the outer ring and the inner feather ring.
        public Rhino.Display.Color4f Color { get; set; }

        protected override void DrawForeground(DrawEventArgs e)
        {
            // No ring is drawn while the cursor is off the mesh or the radius is not positive.
            if (!HitPoint.HasValue || Radius <= 0) return;

            // The circles lie in a plane facing the camera, so they always look round on screen
            // whatever the surface orientation.
            var plane = new Rhino.Geometry.Plane(HitPoint.Value, e.Viewport.CameraX, e.Viewport.CameraY);
            var outer = new Rhino.Geometry.Circle(plane, HitPoint.Value, Radius);
            // The inner ring marks where feathering starts; for example radius 5 with feather 0.3
            // gives an inner radius of 3.5, and feather 1 collapses it to a point.
            var inner = new Rhino.Geometry.Circle(plane, HitPoint.Value, Radius * (1.0 - Feather));

            var ringColor = System.Drawing.Color.FromArgb(
                (int)(Color.A * 255),
                (int)(Color.R * 255),
                (int)(Color.G * 255),
                (int)(Color.B * 255));

            e.Display.DrawCircle(outer, ringColor, 2);
            e.Display.DrawCircle(inner, ringColor, 1);
        }
    }

}
