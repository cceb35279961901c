// Stand-in for Rhino: a console host that does Rhino's part and nothing more. It loads the plug-in,
// then takes one typed line at a time from stdin (see README) until Exit or the end of input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Eto.Forms;
using Command = Rhino.Commands.Command;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.UI;

namespace Rhino
{
    public static class RhinoHost
    {
        private static PlugIn _plugIn;
        private static List<Command> _commands;

        private static SendKeyProc _sendKeyThroughHook;
        private static SetForegroundWindowProc _setForegroundWindow;
        // Whether Rhino, not another application, is in front and gets the keys the hook passes on.
        private static bool _rhinoInFront = true;

        private delegate int SendKeyProc(uint vk);
        private delegate int SetForegroundWindowProc(IntPtr window);

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string fileName, int flags);

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlsym(IntPtr handle, string symbol);

        public static int Main(string[] args)
        {
            if (!Load(args.Last(), args.Contains("--dark"))) return 1;
            string line;
            while ((line = Console.ReadLine()) != null && Execute(line)) { }
            Shutdown();
            return 0;
        }

        // Loads the plug-in as Rhino does: its PlugIn subclass and each Command subclass, then OnLoad.
        public static bool Load(string path, bool dark)
        {
            if (Application.Instance == null) new Application(new EtoPlatformStandIn());
            ThemeSettings.Frame.Background = dark ? new Eto.Drawing.Color(0.2f, 0.2f, 0.2f) : Eto.Drawing.Colors.White;
            RhinoDoc.ActiveDoc = new RhinoDoc();
            Panels.Registered.Clear();
            Panels.Open.Clear();
            // The keyboard hook stand-in that the plug-in's own DllImport loads, beside the plug-in.
            var hookLibrary = dlopen(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)), "libuser32.so"), 2);
            _sendKeyThroughHook = Marshal.GetDelegateForFunctionPointer<SendKeyProc>(dlsym(hookLibrary, "SendKeyThroughHook"));
            _setForegroundWindow = Marshal.GetDelegateForFunctionPointer<SetForegroundWindowProc>(dlsym(hookLibrary, "SetForegroundWindow"));
            Front("rhino");
            var types = Assembly.LoadFrom(path).GetTypes().Where(t => !t.IsAbstract).ToList();
            _plugIn = (PlugIn)Activator.CreateInstance(types.First(t => typeof(PlugIn).IsAssignableFrom(t)));
            _commands = types.Where(t => typeof(Command).IsAssignableFrom(t)).Select(t => (Command)Activator.CreateInstance(t)).ToList();
            string error = null;
            // Any code other than Success is only printed and fails the load; Rhino also shows an
            // error dialog for ErrorShowDialog.
            if (_plugIn.Load(ref error) == LoadReturnCode.Success) return true;
            RhinoApp.WriteLine("Plug-in failed to load: " + error);
            return false;
        }

        public static void Shutdown() => _plugIn.Shutdown();

        // Carries out one typed line; false for Exit.
        public static bool Execute(string line)
        {
            var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;
            var doc = RhinoDoc.ActiveDoc;
            var rest = line.Trim().Substring(words[0].Length).Trim();
            try
            {
                switch (words[0].ToLowerInvariant())
                {
                    case "exit":
                        return false;
                    case "open":
                        foreach (var mesh in File3dm.Read(rest).Objects.Select(o => o.Geometry).OfType<Mesh>())
                        {
                            doc.Objects.AddMesh(mesh);
                            RhinoApp.WriteLine($"Object {doc.Objects.All.Count}: mesh with {mesh.Vertices.Count} vertices");
                        }
                        break;
                    case "selall":
                        doc.Objects.All.ForEach(o => o.Selected = true);
                        break;
                    case "what":
                        What(doc);
                        break;
                    case "set":
                        SetRow(words[1], words[words.Length - 1]);
                        PrintRows();
                        break;
                    case "click":
                        PanelControls().OfType<Button>().First(b => string.Equals(b.Text, rest, StringComparison.OrdinalIgnoreCase)).PerformClick();
                        break;
                    case "mousedown":
                    case "mousemove":
                    case "mouseup":
                        Mouse(words[0].ToLowerInvariant(), words, doc);
                        break;
                    case "key":
                        Key(rest.ToLowerInvariant());
                        break;
                    case "front":
                        Front(rest.ToLowerInvariant());
                        break;
                    default:
                        var command = _commands.FirstOrDefault(c => string.Equals(c.EnglishName, words[0], StringComparison.OrdinalIgnoreCase));
                        if (command == null) { RhinoApp.WriteLine("Unknown command: " + words[0]); break; }
                        int openPanels = Panels.Open.Count;
                        RhinoApp.WriteLine($"{command.EnglishName}: {command.Run(doc)}");
                        if (Panels.Open.Count > openPanels) PrintRows();
                        break;
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Can't do \"{line.Trim()}\": {ex.Message}");
            }
            return true;
        }

        private static void What(RhinoDoc doc)
        {
            for (int i = 0; i < doc.Objects.All.Count; i++)
            {
                var mesh = (Mesh)doc.Objects.All[i].Geometry;
                if (mesh.VertexColors.Count == 0) RhinoApp.WriteLine($"Object {i + 1}: no vertex colors");
                for (int v = 0; v < mesh.VertexColors.Count; v++)
                    RhinoApp.WriteLine($"Object {i + 1} vertex {v} ({mesh.Vertices.Point3dAt(v)}) #{mesh.VertexColors[v].ToArgb():X8}");
            }
        }

        private static void Mouse(string kind, string[] words, RhinoDoc doc)
        {
            var e = new MouseCallbackEventArgs
            {
                View = doc.Views.ActiveView,
                ViewportPoint = new System.Drawing.Point(int.Parse(words[1]), int.Parse(words[2])),
                MouseButton = MouseButton.Left
            };
            // A click in the viewport takes the focus off the panel.
            if (kind == "mousedown") HandlerStandIn.Focused = null;
            HoldModifier(0x12, words.Length > 3 && words[3].ToLowerInvariant() == "alt");
            MouseCallback.Send(kind, e);
            HoldModifier(0x12, false);
        }

        // Sends the key through the keyboard hook; a key it doesn't swallow reaches Rhino.
        private static void Key(string key)
        {
            bool ctrl = key.StartsWith("ctrl+");
            key = ctrl ? key.Substring(5) : key;
            uint vk = key == "[" ? 219u : key == "]" ? 221u : key == "esc" ? 27u : char.ToUpperInvariant(key[0]);
            HoldModifier(0x11, ctrl);
            bool swallowed = _sendKeyThroughHook(vk) != 0;
            HoldModifier(0x11, false);
            if (swallowed) { PrintRows(); return; }
            RhinoApp.WriteLine($"{(_rhinoInFront ? "Rhino" : "Another application")} gets key {(ctrl ? "ctrl+" : "")}{key}");
            if (vk == 27 && _rhinoInFront) RhinoApp.PressEscape();
        }

        // Puts Rhino's window (1) or another application's (2) in front.
        private static void Front(string application)
        {
            _rhinoInFront = application == "rhino";
            _setForegroundWindow(new IntPtr(_rhinoInFront ? 1 : 2));
        }

        // The pressed state that Mono's Windows Forms reads for Control.ModifierKeys, found once.
        private static readonly Lazy<byte[]> KeyStateTable = new Lazy<byte[]>(() =>
        {
            var flags = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
            // Reading ModifierKeys starts Windows Forms' X11 driver, which holds the table.
            _ = System.Windows.Forms.Control.ModifierKeys;
            var driver = typeof(System.Windows.Forms.Control).Assembly.GetType("System.Windows.Forms.XplatUI").GetField("driver", flags).GetValue(null);
            var keyboard = driver.GetType().GetField("Keyboard", flags).GetValue(driver);
            return (byte[])keyboard.GetType().GetField("key_state_table", flags).GetValue(keyboard);
        });

        private static void HoldModifier(int vk, bool down) => KeyStateTable.Value[vk] = (byte)(down ? 0x80 : 0);

        private static IEnumerable<Control> PanelRow(DynamicRow row) => row.OfType<DynamicControl>().Select(c => c.Control).Where(c => c != null);

        private static IEnumerable<DynamicRow> PanelRows() =>
            Panels.Open.Values.OfType<Panel>().Select(p => p.Content).OfType<DynamicLayout>().SelectMany(l => l.Rows);

        private static IEnumerable<Control> PanelControls() => PanelRows().SelectMany(PanelRow);

        private static void PrintRows()
        {
            foreach (var row in PanelRows())
                if (PanelRow(row).Any()) RhinoApp.WriteLine("  " + string.Join("  ", PanelRow(row).Select(Describe)));
        }

        private static string Describe(Control control)
        {
            switch (control)
            {
                case Label label: return label.Text;
                case NumericStepper stepper: return stepper.Value.ToString(CultureInfo.InvariantCulture);
                case ColorPicker picker: return picker.Value.ToHex(false);
                case Button button: return "[" + button.Text + "]";
                default: return control.GetType().Name;
            }
        }

        // Sets the control in the row labelled label, focusing it as typing into it would.
        private static void SetRow(string label, string value)
        {
            var editor = PanelRows().Select(r => PanelRow(r).ToList())
                .First(r => r[0] is Label l && string.Equals(l.Text, label, StringComparison.OrdinalIgnoreCase))[1];
            editor.Focus();
            if (editor is ColorPicker picker) picker.Value = Eto.Drawing.Color.Parse(value);
            else ((NumericStepper)editor).Value = double.Parse(value, CultureInfo.InvariantCulture);
        }
    }
}
