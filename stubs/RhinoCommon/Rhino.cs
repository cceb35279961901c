// Stand-in for Rhino's RhinoCommon API: Rhino itself can't be had here. One active document with
// one top view, printed to the console; only the members that the plug-in, the host and the tests call.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.PlugIns;

namespace Rhino
{
    public class RhinoDoc
    {
        private uint _lastUndoRecord, _openUndoRecord;

        public static RhinoDoc ActiveDoc { get; internal set; }
        public ObjectTable Objects { get; } = new ObjectTable();
        public ViewTable Views { get; } = new ViewTable();

        /// <summary>
        /// The description is ignored and only a serial number is handed out; nothing is recorded,
        /// so nothing can be undone, unlike Rhino.
        /// </summary>
        public uint BeginUndoRecord(string description) => _openUndoRecord = ++_lastUndoRecord;

        public bool EndUndoRecord(uint undoRecordSerialNumber)
        {
            if (undoRecordSerialNumber == 0 || undoRecordSerialNumber != _openUndoRecord) return false;
            _openUndoRecord = 0;
            return true;
        }
    }

    public static class RhinoApp
    {
        public static event EventHandler EscapeKeyPressed;

        /// <summary>
        /// Prints to standard output instead of Rhino's command history.
        /// </summary>
        public static void WriteLine(string message) => Console.WriteLine(message);

        internal static void PressEscape() => EscapeKeyPressed?.Invoke(null, EventArgs.Empty);
    }
}

namespace Rhino.Commands
{
    public enum Result { Success, Cancel, Nothing, Failure }

    public enum RunMode { Interactive, Scripted }

    public abstract class Command
    {
        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        /// <summary>
        /// Always runs in Interactive mode; Rhino runs a command in Scripted mode when it comes
        /// from a script.
        /// </summary>
        internal Result Run(RhinoDoc doc) => RunCommand(doc, RunMode.Interactive);
    }
}

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { Success, ErrorShowDialog, ErrorNoDialog }

    public enum DescriptionType { Organization, Address, Country, Phone, WebSite, Email, UpdateUrl, Fax, Icon }

    public abstract class PlugIn
    {
        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        protected virtual void OnShutdown() { }

        internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);

        internal void Shutdown() => OnShutdown();
    }
}

namespace Rhino.Display
{
    public class DisplayConduit
    {
        internal static readonly List<DisplayConduit> Live = new List<DisplayConduit>();

        public bool Enabled
        {
            get => Live.Contains(this);
            set { Live.Remove(this); if (value) Live.Add(this); }
        }

        protected virtual void DrawForeground(DrawEventArgs e) { }

        internal void Draw(DrawEventArgs e) => DrawForeground(e);
    }

    public class DrawEventArgs
    {
        internal DrawEventArgs(RhinoViewport viewport) => Viewport = viewport;

        public RhinoViewport Viewport { get; }
        public DisplayPipeline Display { get; } = new DisplayPipeline();
    }

    // The viewport's "screen": each circle drawn is printed.
    public class DisplayPipeline
    {
        public void DrawCircle(Circle circle, System.Drawing.Color color, int thickness)
        {
            RhinoApp.WriteLine($"Circle centre {circle.Center} radius {circle.Radius:0.###} color #{color.ToArgb():X8} thickness {thickness}");
        }
    }

    public class RhinoView
    {
        public RhinoViewport ActiveViewport { get; } = new RhinoViewport();

        public void Redraw()
        {
            var e = new DrawEventArgs(ActiveViewport);
            foreach (var conduit in DisplayConduit.Live.ToArray()) conduit.Draw(e);
        }
    }

    // A top view: pixel (x, y) lies over model point (x, y).
    public class RhinoViewport
    {
        public Vector3d CameraX => Vector3d.XAxis;
        public Vector3d CameraY => Vector3d.YAxis;

        public Line ClientToWorld(System.Drawing.Point clientPoint) =>
            new Line(new Point3d(clientPoint.X, clientPoint.Y, 1e6), new Point3d(clientPoint.X, clientPoint.Y, -1e6));
    }
}

namespace Rhino.DocObjects
{
    public class RhinoObject
    {
        internal bool Selected;

        public Guid Id { get; } = Guid.NewGuid();
        public GeometryBase Geometry { get; internal set; }
    }

    public class MeshObject : RhinoObject
    {
        public Mesh MeshGeometry => (Mesh)Geometry;
    }

    public class ObjRef
    {
        public ObjRef(RhinoObject rhinoObject) => ObjectId = rhinoObject.Id;

        public Guid ObjectId { get; }
    }

    public class ObjectTable
    {
        internal readonly List<RhinoObject> All = new List<RhinoObject>();

        public Guid AddMesh(Mesh mesh)
        {
            var obj = new MeshObject { Geometry = mesh };
            All.Add(obj);
            return obj.Id;
        }

        public RhinoObject FindId(Guid id) => All.FirstOrDefault(o => o.Id == id);

        public bool Replace(Guid objectId, Mesh mesh)
        {
            var obj = FindId(objectId);
            if (obj == null) return false;
            obj.Geometry = mesh;
            return true;
        }

        /// <summary>
        /// Both flags are ignored, unlike RhinoCommon, where they add lights and grips to the
        /// selection.
        /// </summary>
        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) => All.Where(o => o.Selected).ToList();

        public int UnselectAll()
        {
            var selected = All.Where(o => o.Selected).ToList();
            selected.ForEach(o => o.Selected = false);
            return selected.Count;
        }
    }

    public class ViewTable
    {
        public RhinoView ActiveView { get; } = new RhinoView();

        public void Redraw() => ActiveView.Redraw();
    }
}

namespace Rhino.Input
{
    public enum GetResult { Cancel, Object }

    public static class RhinoGet
    {
        /// <summary>
        /// acceptNothing and filter are ignored: any object number is accepted whatever its type,
        /// and Rhino's own object picking is replaced by one line read from the input.
        /// </summary>
        public static Result GetOneObject(string prompt, bool acceptNothing, ObjectType filter, out ObjRef rhObject)
        {
            var getObject = new GetObject();
            getObject.SetCommandPrompt(prompt);
            rhObject = getObject.Get() == GetResult.Object ? getObject.Object(0) : null;
            return rhObject == null ? Result.Cancel : Result.Success;
        }
    }
}

namespace Rhino.Input.Custom
{
    // Prints the prompt and reads a line: an object's number picks it, anything else cancels.
    public class GetObject
    {
        private string _prompt;
        private ObjRef _picked;

        public void SetCommandPrompt(string prompt) => _prompt = prompt;

        public GetResult Get()
        {
            RhinoApp.WriteLine(_prompt + ":");
            var objects = RhinoDoc.ActiveDoc.Objects.All;
            if (!int.TryParse(Console.ReadLine()?.Trim(), out var number) || number < 1 || number > objects.Count)
                return GetResult.Cancel;
            _picked = new ObjRef(objects[number - 1]);
            return GetResult.Object;
        }

        /// <summary>
        /// The index is ignored and the one picked object is returned.
        /// </summary>
        public ObjRef Object(int index) => _picked;
    }
}
