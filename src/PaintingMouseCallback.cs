using System;
using Rhino;
using Rhino.Geometry;
using Rhino.UI;

namespace MeshPainter
{
    // Paints while the left button drags over the session's mesh (Alt erases), moves the brush
    // rings with the cursor, and stops the session on Esc.
    public class PaintingMouseCallback : MouseCallback
    {
        private readonly RhinoDoc _doc;
        private readonly PaintSession _session;
        private readonly PaintConduit _conduit;
        private readonly Func<BrushSettings> _settings;
        private readonly Action _stop;
        private uint _undoRecord;
        private bool _painting;
        private bool _erase;

        public PaintingMouseCallback(RhinoDoc doc, PaintSession session, PaintConduit conduit, Func<BrushSettings> settings, Action stop)
        {
            _doc = doc;
            _session = session;
            _conduit = conduit;
            _settings = settings;
            _stop = stop;
            RhinoApp.EscapeKeyPressed += OnEscape;
        }

        public void Detach()
        {
            RhinoApp.EscapeKeyPressed -= OnEscape;
        }

        private void OnEscape(object sender, EventArgs e)
        {
            _stop();
        }

        protected override void OnMouseDown(MouseCallbackEventArgs e)
        {
            if (e.MouseButton != MouseButton.Left) return;
            var hit = Track(e);
            if (!hit.HasValue) return;
            // The click paints instead of selecting, so Rhino's own handling is cancelled.
            e.Cancel = true;
            _erase = (System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Alt) == System.Windows.Forms.Keys.Alt;
            // One undo record for the whole stroke, ended on mouse up.
            _undoRecord = _doc.BeginUndoRecord(_erase ? "MeshPaint Erase" : "MeshPaint Stroke");
            _painting = true;
            Paint(hit.Value);
            e.View.Redraw();
        }

        protected override void OnMouseMove(MouseCallbackEventArgs e)
        {
            var hit = Track(e);
            if (_painting && hit.HasValue) Paint(hit.Value);
            e.View.Redraw();
        }

        protected override void OnMouseUp(MouseCallbackEventArgs e)
        {
            if (!_painting) return;
            _painting = false;
            if (_undoRecord != 0)
                _doc.EndUndoRecord(_undoRecord);
            _undoRecord = 0;
        }

        private void Paint(Point3d hit)
        {
            var mesh = MeshPaintCommand.ApplyBrush(_session.WorkingMesh.DuplicateMesh(), hit, _settings(), _erase);
            _session.ApplyStroke(mesh);
        }

        // Moves the brush rings to where the cursor meets the mesh; null off the mesh.
        private Point3d? Track(MouseCallbackEventArgs e)
        {
            var settings = _settings();
            _conduit.HitPoint = HitMesh(e.View.ActiveViewport.ClientToWorld(e.ViewportPoint));
            _conduit.Radius = settings.Radius;
            _conduit.Feather = settings.Feather;
            _conduit.Color = settings.Color;
            return _conduit.HitPoint;
        }

        // The first point where the line meets a face of the working mesh.
        private Point3d? HitMesh(Line line)
        {
            var mesh = _session.WorkingMesh;
            double first = double.MaxValue;
            foreach (var face in mesh.Faces)
            {
                var a = mesh.Vertices.Point3dAt(face.A);
                var c = mesh.Vertices.Point3dAt(face.C);
                first = Math.Min(first, HitTriangle(line, a, mesh.Vertices.Point3dAt(face.B), c));
                if (face.IsQuad)
                    first = Math.Min(first, HitTriangle(line, a, c, mesh.Vertices.Point3dAt(face.D)));
            }
            return first <= 1.0 ? line.PointAt(first) : (Point3d?)null;
        }

        // Line parameter where the line crosses triangle abc (Moller-Trumbore), or MaxValue.
        private static double HitTriangle(Line line, Point3d a, Point3d b, Point3d c)
        {
            Vector3d direction = line.Direction, ab = b - a, ac = c - a, toStart = line.From - a;
            var p = Vector3d.CrossProduct(direction, ac);
            double det = ab * p;
            if (Math.Abs(det) < 1e-12) return double.MaxValue;
            var q = Vector3d.CrossProduct(toStart, ab);
            double u = toStart * p / det, v = direction * q / det, t = ac * q / det;
            return u < 0 || v < 0 || u + v > 1 || t < 0 ? double.MaxValue : t;
        }
    }
}
