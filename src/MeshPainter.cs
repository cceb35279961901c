/*
 * Implements vertex-color painting on a Rhino mesh: the brush settings, the plug-in that runs a
 * painting session, a keyboard hook for brush hotkeys, and the command that holds the brush math.
 * On load the plug-in reads brush settings from a JSON file beside its assembly and registers the
 * panel; it writes them back after each hotkey change and again on shutdown. A session combines a
 * PaintSession on the chosen mesh, a PaintConduit that draws the brush rings, a mouse callback
 * that reads the live settings, and a global low-level keyboard hook whose [ and ] keys adjust
 * radius and feather. Only one session exists at a time: starting one stops the previous one, and
 * stopping tears down the mouse, hook, conduit and session in that order. ApplyBrush blends vertex
 * colors toward the brush color with a distance-based falloff.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;



class DescriptionTypeLister { static void Main() { foreach (var name in Enum.GetNames(typeof(DescriptionType))) Console.WriteLine(name); } }
namespace MeshPainter
{
    // ------------------------------------------------------------------
    // Brush settings + persistence (color / radius / feather)
    // ------------------------------------------------------------------
    public class BrushSettings
    {
        /// <summary>
        /// Channels are floats expected in 0–1; ToDrawingColor and the conduit multiply them by
        /// 255.
        /// </summary>
        public Rhino.Display.Color4f Color { get; set; }
        public double Radius { get; set; } // mesh units
        /// <summary>
        /// Feather, kept in 0–1 by the panel and hotkeys, raises the falloff exponent in ApplyBrush
        /// (1 + 3·Feather) and shrinks the conduit's inner ring to Radius·(1 − Feather).
        /// </summary>
        public double Feather { get; set; }
        /// <summary>
        /// Opacity scales each vertex's blend weight; Lerp clamps the product to 0–1.
        /// </summary>
        public double Opacity { get; set; }

        /// <summary>
        /// Returns a new instance on each call, so a caller can mutate it without affecting other
        /// holders.
        /// </summary>
        public static BrushSettings Default()
        {
            return new BrushSettings
            {
                Color = new Rhino.Display.Color4f(1f, 0.647f, 0f, 1.0f),
                Radius = 5.0,
                Feather = 0.3,
                Opacity = 1.0
            };
        }

        // Save supports color R,G,B,A and radius/feather/opacity doubles.
        public void Save(Rhino.Collections.ArchivableDictionary dict)
        {
            // Each value is stored as a double under a fixed key; Load reads the same keys back
            // and narrows the color channels to float.
            dict.Set("color_r", (double)Color.R);
            dict.Set("color_g", (double)Color.G);
            dict.Set("color_b", (double)Color.B);
            dict.Set("color_a", (double)Color.A);
            dict.Set("radius", Radius);
            dict.Set("feather", Feather);
            dict.Set("opacity", Opacity);
        }

        // Load is not used for plugin-level persistence.
        public static BrushSettings Load(Rhino.Collections.ArchivableDictionary dict)
        {
            // Presence of radius is the only key tested before the rest are read.
            if (!dict.ContainsKey("radius")) return null;
            return new BrushSettings
            {
                Color = new Rhino.Display.Color4f(
                    (float)dict.GetDouble("color_r"),
                    (float)dict.GetDouble("color_g"),
                    (float)dict.GetDouble("color_b"),
                    (float)dict.GetDouble("color_a")),
                Radius = dict.GetDouble("radius"),
                Feather = dict.GetDouble("feather"),
                Opacity = dict.GetDouble("opacity")
            };
        }
    }

    // ------------------------------------------------------------------
    // MeshPainterPlugIn — persists settings across sessions.
    // The initial brush state is loaded from the plugin's own folder:
    //   MeshPainter.settings.json
    // ------------------------------------------------------------------
    [System.Runtime.InteropServices.Guid("45bc31bf-570c-4e12-9db7-df38b0fcb9c2")]
    public class MeshPainterPlugIn : PlugIn
    {
        /// <summary>
        /// Storing the instance here gives the panel and the command a static way to reach the
        /// shared settings and session methods.
        /// </summary>
        public MeshPainterPlugIn()
        {
            Instance = this;
        }

        public static readonly Guid PlugInGuid = new Guid("45bc31bf-570c-4e12-9db7-df38b0fcb9c2");

        public static MeshPainterPlugIn Instance { get; private set; } = null;

        /// <summary>
        /// Shared, mutable brush state: the hotkey handler edits this object in place, while the
        /// panel replaces it with a new instance on every edit.
        /// </summary>
        public BrushSettings BrushSettings { get; set; } = BrushSettings.Default();

        /// <summary>
        /// These are non-null only while a session is running; HandlePaintHotkey treats a null
        /// mouse or conduit as no session.
        /// </summary>
        private PaintSession _activeSession;
        private PaintConduit _activeConduit;
        private PaintingMouseCallback _activeMouse;
        private KeyboardInterceptor _keyboardInterceptor;

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            // Settings are loaded before the panel is registered, so they are in place when the
            // panel's constructor reads them from Instance.
            var result = base.OnLoad(ref errorMessage);
            if (result != LoadReturnCode.Success) return result;

            LoadBrushSettings();
            
            // Registered per document, so each open document gets its own panel instance; the icon
            // resource name depends on the theme detected at load time.
            Panels.RegisterPanel(this, typeof(MeshPainterPanel),
                "Mesh Painter",
                System.Reflection.Assembly.GetExecutingAssembly(),
                GetPanelIconResourceId(),
                PanelType.PerDocument);

            return result;
        }

        protected override void OnShutdown()
        {
            // Tears down any live session without redrawing, then writes the final settings to
            // disk.
            StopPaintingSession(false);
            SaveBrushSettings();
            base.OnShutdown();
        }

        // ------------------------------------------------------------------
        // Painting session (called by the panel or by the command)
        // ------------------------------------------------------------------
        public bool BeginPaintingSession(RhinoDoc doc)
        {
            // The first already-selected mesh object is used directly; the user is prompted only
            // when there is none.
            var obj = doc.Objects.GetSelectedObjects(false, false)
                .OfType<MeshObject>()
                .FirstOrDefault();
            if (obj != null)
                return BeginPaintingSession(doc, new ObjRef(obj));

            ObjRef objRef;
            var getResult = RhinoGet.GetOneObject("Select mesh to paint", false, ObjectType.Mesh, out objRef);
            // Cancelling the prompt or picking nothing returns false without starting a session.
            if (getResult != Result.Success || objRef == null || objRef.ObjectId == Guid.Empty) return false;
            return BeginPaintingSession(doc, objRef);
        }

        public bool BeginPaintingSession(RhinoDoc doc, ObjRef objRef)
        {
            // Cancel any existing session.
            StopPaintingSession(false);

            // The previous session has already been stopped at this point, so an invalid reference
            // leaves nothing running.
            if (objRef == null || objRef.ObjectId == Guid.Empty) return false;

            var session = new PaintSession(doc, objRef);
            session.EnterPaintingMode();

            // Transient live feedback for brush radius + falloff. Created live only while
            // painting; disabled in StopPaintingSession.
            var conduit = new PaintConduit
            {
                Radius = BrushSettings.Radius,
                Feather = BrushSettings.Feather,
                Color = BrushSettings.Color,
                Enabled = true
            };

            // Settings are passed as a getter rather than a copy, so the callback reads whatever
            // object BrushSettings holds at the time, including panel replacements. The stop
            // method is handed over so the callback can end the session itself.
            var mouse = new PaintingMouseCallback(
                doc,
                session,
                conduit,
                () => BrushSettings,
                StopPaintingSession) { Enabled = true };

            // Fields are assigned only after everything is constructed; StopPaintingSession uses
            // them to find what to tear down.
            _activeSession = session;
            _activeConduit = conduit;
            _activeMouse = mouse;
            // Installing the hook here means bracket keys are intercepted only while a session
            // exists.
            _keyboardInterceptor = new KeyboardInterceptor(HandlePaintHotkey);

            RhinoApp.WriteLine("Painting mode active. Drag to paint, Alt+Left Click to erase, [ ] radius, Ctrl+[ ] feather, Esc to finish.");

            doc.Views.ActiveView?.Redraw();
            doc.Views.Redraw();
            return true;
        }

        /// <summary>
        /// Public overload used by the panel's error path; it requests a redraw after teardown.
        /// </summary>
        public void StopPaintingSession()
        {
            StopPaintingSession(true);
        }

        public bool ClearActiveMeshColors()
        {
            // Requires a running session whose mesh RefreshFromDoc can still resolve; otherwise
            // nothing changes and false is returned.
            if (_activeSession == null) return false;
            if (!_activeSession.RefreshFromDoc()) return false;

            var doc = _activeSession.Doc;
            // Grouping the change under one undo record lets a single Undo restore the colors; a
            // zero record id means no record was opened, so none is ended.
            uint undoRecord = doc.BeginUndoRecord("Clear MeshPaint Colors");
            try
            {
                // Colors are cleared on a duplicate rather than on WorkingMesh itself, and
                // ApplyStroke receives the duplicate.
                var mesh = _activeSession.WorkingMesh.DuplicateMesh();
                // Remove the vertex color attribute entirely.
                mesh.VertexColors.Clear();
                _activeSession.ApplyStroke(mesh);
            }
            finally
            {
                if (undoRecord != 0)
                    doc.EndUndoRecord(undoRecord);
            }

            // Keep the painted mesh deselected after clearing.
            doc.Objects.UnselectAll();
            doc.Views.Redraw();
            return true;
        }

        private void StopPaintingSession(bool redraw)
        {
            // Input sources (mouse, then keyboard) go first, so no stroke or hotkey arrives while
            // the conduit and session are dismantled. Each block nulls its field, so a second call
            // does nothing except the optional redraw.
            if (_activeMouse != null)
            {
                _activeMouse.Enabled = false;
                // Disabling alone doesn't detach the callback, so detach it explicitly.
                _activeMouse.Detach();
                _activeMouse = null;
            }
            _keyboardInterceptor?.Dispose();
            _keyboardInterceptor = null;
            if (_activeConduit != null)
            {
                _activeConduit.Enabled = false;
                _activeConduit = null;
            }
            if (_activeSession != null)
            {
                _activeSession.ExitPaintingMode();
                _activeSession = null;
            }
            if (redraw)
                RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        // Low-level keyboard hook handler. Returns true to swallow the key (so Rhino
        // never sees it), false to let it through to Rhino (anything that isn't
        // [ ] or Ctrl+[ ] while a paint session is active).
        private bool HandlePaintHotkey(int vk)
        {
            // With no session, the key is left for Rhino.
            if (_activeMouse == null || _activeConduit == null) return false;
            // While a panel editor has focus, brackets pass through so they reach that editor
            // instead of resizing the brush.
            if (PanelEditorHasFocus()) return false;

            switch (vk)
            {
                case (int)System.Windows.Forms.Keys.OemOpenBrackets:
                case (int)System.Windows.Forms.Keys.OemCloseBrackets:
                {
                    // Plain brackets change the radius and Ctrl+brackets change the feather; any
                    // other modifier combination, such as Shift or Ctrl+Shift, is passed through
                    // untouched.
                    var modifiers = System.Windows.Forms.Control.ModifierKeys;
                    bool isFeatherShortcut = modifiers == System.Windows.Forms.Keys.Control;
                    if (modifiers != System.Windows.Forms.Keys.None && !isFeatherShortcut)
                        return false;

                    // s is the same object as BrushSettings, so the edits below change the shared
                    // settings in place; the assignment afterwards keeps the same reference.
                    var s = BrushSettings;
                    if (isFeatherShortcut)
                    {
                        // Feather moves in 0.05 steps clamped to 0–1; for example, 0.98 with
                        // Ctrl+] becomes 1.0 and 0.03 with Ctrl+[ becomes 0.
                        double step = 0.05;
                        s.Feather = vk == (int)System.Windows.Forms.Keys.OemCloseBrackets ? Math.Min(1.0, s.Feather + step) : Math.Max(0.0, s.Feather - step);
                    }
                    else
                    {
                        // Radius moves in 0.5 steps with a floor of 0.1 and no ceiling; for
                        // example, 0.4 with [ gives max(0.1, −0.1) = 0.1.
                        double step = 0.5;
                        s.Radius = vk == (int)System.Windows.Forms.Keys.OemCloseBrackets ? s.Radius + step : Math.Max(0.1, s.Radius - step);
                    }
                    BrushSettings = s;
                    // Only radius and feather change here, so only those are copied to the conduit
                    // for the ring preview. The settings are also written to disk on every press,
                    // including auto-repeats.
                    _activeConduit.Radius = s.Radius;
                    _activeConduit.Feather = s.Feather;
                    SaveBrushSettings();
                    // The panel is updated through ApplySettings, which suppresses its change
                    // events so this does not trigger a second save.
                    SyncPanel(s);
                    RhinoDoc.ActiveDoc?.Views.Redraw();
                    // Returning true makes the hook swallow this key-down and its matching key-up.
                    return true;
                }
                default:
                    return false;
            }
        }

        /// <summary>
        /// The cast and null check skip syncing when no panel instance is available.
        /// </summary>
        private void SyncPanel(BrushSettings settings)
        {
            var panel = Panels.GetPanel(MeshPainterPanel.PanelId) as MeshPainterPanel;
            panel?.ApplySettings(settings);
        }

        private bool PanelEditorHasFocus()
        {
            var panel = Panels.GetPanel(MeshPainterPanel.PanelId) as MeshPainterPanel;
            return panel != null && panel.EditorHasFocus();
        }

        private static string GetPanelIconResourceId()
        {
            return IsDarkTheme()
                ? "MeshPainter.Icon-darkmode.png"
                : "MeshPainter.Icon.png";
        }

        private static bool IsDarkTheme()
        {
            // A weighted sum of the frame background's channels below 0.5 counts as dark and
            // selects the dark-mode icon.
            var background = ThemeSettings.Frame.Background;
            double luminance = 0.299 * background.R + 0.587 * background.G + 0.114 * background.B;
            return luminance < 0.5;
        }

        public void SaveBrushSettings()
        {
            try
            {
                // Color is written as [A,R,G,B] through SettingsDto; File.Create replaces any
                // existing file.
                var dto = SettingsDto.From(BrushSettings);
                using (var fs = System.IO.File.Create(SettingsPath()))
                {
                    var serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(SettingsDto));
                    serializer.WriteObject(fs, dto);
                }
            }
            catch (System.Exception ex)
            {
                // Any failure is reported on the command line and swallowed, so callers never see
                // an exception.
                RhinoApp.WriteLine("[MeshPainter] Failed to save settings: " + ex.Message);
            }
        }

        private void LoadBrushSettings()
        {
            var path = SettingsPath();
            // A missing file, an exception, a null result or a color array shorter than four
            // entries each fall back to defaults; radius, feather and opacity are taken as stored,
            // with no range checks.
            if (!System.IO.File.Exists(path))
            {
                BrushSettings = BrushSettings.Default();
                return;
            }

            try
            {
                using (var fs = System.IO.File.OpenRead(path))
                {
                    var serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(SettingsDto));
                    var dto = serializer.ReadObject(fs) as SettingsDto;
                    if (dto == null || dto.Color == null || dto.Color.Length < 4)
                    {
                        BrushSettings = BrushSettings.Default();
                        return;
                    }
                    // Stored as [A,R,G,B]; Color4f expects (R,G,B,A).
                    BrushSettings = new BrushSettings
                    {
                        Color   = new Rhino.Display.Color4f((float)dto.Color[1], (float)dto.Color[2], (float)dto.Color[3], (float)dto.Color[0]),
                        Radius  = dto.Radius,
                        Feather = dto.Feather,
                        Opacity = dto.Opacity
                    };
                }
            }
            catch (System.Exception ex)
            {
                RhinoApp.WriteLine("[MeshPainter] Failed to load settings: " + ex.Message);
                BrushSettings = BrushSettings.Default();
            }
        }

        [System.Runtime.Serialization.DataContract]
        public class SettingsDto
        {
            /// <summary>
            /// Channels are stored in A,R,G,B order as 0–1 values widened to double;
            /// LoadBrushSettings reads index 0 as alpha.
            /// </summary>
            [System.Runtime.Serialization.DataMember] public double[] Color { get; set; } = Array.Empty<double>();
            [System.Runtime.Serialization.DataMember] public double Radius  { get; set; }
            [System.Runtime.Serialization.DataMember] public double Feather { get; set; }
            [System.Runtime.Serialization.DataMember] public double Opacity { get; set; }
            public static SettingsDto From(BrushSettings s) => new SettingsDto
            {
                Color   = new double[] { s.Color.A, s.Color.R, s.Color.G, s.Color.B },
                Radius  = s.Radius,
                Feather = s.Feather,
                Opacity = s.Opacity
            };
        }

        private static string SettingsPath()
        {
            // The file sits beside the plug-in assembly; if no directory can be derived, the
            // current directory is used.
            var pluginDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? ".";
            return System.IO.Path.Combine(pluginDir, "MeshPainter.settings.json");
        }

        // Low-level keyboard hook that passes key-downs to the handler and swallows the
        // keys it handles (including their matching key-ups).
        private sealed class KeyboardInterceptor : IDisposable
        {
            /// <summary>
            /// These are the hook type and the key message ids the callback distinguishes; the SYS
            /// variants arrive when Alt is involved.
            /// </summary>
            private const int WhKeyboardLl = 13; // WH_KEYBOARD_LL
            private const int WmKeyDown = 0x0100;
            private const int WmKeyUp = 0x0101;
            private const int WmSysKeyDown = 0x0104;
            private const int WmSysKeyUp = 0x0105;

            /// <summary>
            /// Sequential layout mirrors the native record passed through lParam, of which only
            /// vkCode is read.
            /// </summary>
            [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
            private struct KbdLlHookStruct
            {
                public uint vkCode;
                public uint scanCode;
                public uint flags;
                public uint time;
                public IntPtr dwExtraInfo;
            }

            private delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);

            private readonly Func<int, bool> _handler;
            /// <summary>
            /// The delegate is kept in a field because native code holds only a pointer to it;
            /// without this reference the garbage collector could reclaim it while the hook is
            /// installed.
            /// </summary>
            private readonly HookProc _proc;
            private IntPtr _hook;
            private readonly uint _processId;
            /// <summary>
            /// Holds virtual-key codes whose key-down was swallowed; their key-up is swallowed too,
            /// so Rhino never sees an unpaired release.
            /// </summary>
            private readonly HashSet<int> _swallowedKeys = new HashSet<int>();

            [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
            private static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId);

            [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
            private static extern bool UnhookWindowsHookEx(IntPtr hhk);

            [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
            private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

            [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
            private static extern IntPtr GetModuleHandle(string lpModuleName);

            [System.Runtime.InteropServices.DllImport("user32.dll")]
            private static extern IntPtr GetForegroundWindow();

            [System.Runtime.InteropServices.DllImport("user32.dll")]
            private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

            public KeyboardInterceptor(Func<int, bool> handler)
            {
                _handler = handler;
                _proc = HookCallback;
                using (var process = System.Diagnostics.Process.GetCurrentProcess())
                using (var module = process.MainModule)
                {
                    _processId = (uint)process.Id;
                    // The main module's handle is passed to SetWindowsHookEx; if installation
                    // fails, _hook stays zero and Dispose skips unhooking.
                    var hMod = GetModuleHandle(module?.ModuleName);
                    // Thread id 0 makes this a global low-level hook; the callback sees keys from
                    // every application, not only Rhino, and handles only those typed into Rhino.
                    _hook = SetWindowsHookEx(WhKeyboardLl, _proc, hMod, 0);
                }
            }

            /// <summary>
            /// A second Dispose finds _hook zero and only clears the set.
            /// </summary>
            public void Dispose()
            {
                if (_hook != IntPtr.Zero)
                {
                    UnhookWindowsHookEx(_hook);
                    _hook = IntPtr.Zero;
                }
                _swallowedKeys.Clear();
            }

            private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
            {
                // Negative nCode values go straight to the next hook, as the hook API requires.
                if (nCode >= 0)
                {
                    int msg = wParam.ToInt32();
                    int vk = (int)System.Runtime.InteropServices.Marshal.PtrToStructure<KbdLlHookStruct>(lParam).vkCode;
                    // Only key-downs consult the handler, so a held bracket auto-repeats and
                    // changes the brush on each repeat.
                    if (msg == WmKeyDown || msg == WmSysKeyDown)
                    {
                        // Keys typed while another application is in front reach it untouched.
                        GetWindowThreadProcessId(GetForegroundWindow(), out uint foregroundProcessId);
                        // The handler runs only when Rhino's process owns the foreground window; a
                        // nonzero return stops the key from reaching any window.
                        if (foregroundProcessId == _processId && _handler(vk))
                        {
                            _swallowedKeys.Add(vk);
                            return new IntPtr(1);
                        }
                    }
                    else if (msg == WmKeyUp || msg == WmSysKeyUp)
                    {
                        // Remove succeeds only for a key whose key-down was swallowed, pairing
                        // each swallowed press with its release.
                        if (_swallowedKeys.Remove(vk))
                            return new IntPtr(1);
                    }
                }
                // Every event that is not swallowed continues down the hook chain.
                return CallNextHookEx(_hook, nCode, wParam, lParam);
            }
        }
    }

    // ------------------------------------------------------------------
    // Mesh painting command — opens the MeshPainter panel
    // ------------------------------------------------------------------
    public class MeshPaintCommand : Command
    {
        public override string EnglishName => "MeshPaint";

        public static MeshPaintCommand Instance { get; private set; }

        public MeshPaintCommand()
        {
            Instance = this;
        }

        /// <summary>
        /// Only opens and focuses the panel; painting starts from the panel's Pick Mesh button.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Open / focus the MeshPainter panel — the settings UI lives in the panel.
            Panels.OpenPanel(MeshPainterPanel.PanelId);

            // Focus the panel
            var panel = Panels.GetPanel(MeshPainterPanel.PanelId) as MeshPainterPanel;
            if (panel != null) panel.Focus();

            return Result.Success;
        }

        // Static brush application.
        // Paints (or erases) vertex colors within Radius of hitPoint. Each vertex is blended
        // from its current color toward the target, weighted by a falloff toward the brush
        // edge whose steepness grows with Feather, scaled by Opacity.
        internal static Rhino.Geometry.Mesh ApplyBrush(
            Rhino.Geometry.Mesh mesh, Rhino.Geometry.Point3d hitPoint,
            BrushSettings settings, bool erase = false)
        {
            // The mesh is modified in place and the same instance is returned.
            var colors = mesh.VertexColors;
            // A mesh with no colours, or a mismatched colour count, is first filled with opaque
            // white, the colour of unpainted vertices, so only the dab itself is coloured.
            if (colors.Count != mesh.Vertices.Count)
                mesh.VertexColors.CreateMonotoneMesh(System.Drawing.Color.White);

            // A non-positive radius leaves colors untouched, although a mismatched color list has
            // already been filled with white by then.
            double R = settings.Radius;
            if (R <= 0) return mesh;

            // Erase: lerp toward opaque white regardless of the brush color.
            var target = erase ? new Color4f(1.0f, 1.0f, 1.0f, 1.0f) : settings.Color;
            double flow = settings.Opacity;

            // Falloff exponent: Feather 0 = linear cone, Feather 1 = power 4.
            double power = 1.0 + 3.0 * settings.Feather;

            for (int i = 0; i < mesh.Vertices.Count; i++)
            {
                var vp = mesh.Vertices.Point3dAt(i);
                double dist = vp.DistanceTo(hitPoint);
                if (dist > R) continue;

                // Example: Radius 5 and Feather 0.3 give power 1.9; a vertex 2.5 away has t = 0.5
                // and weight 0.5^1.9 ≈ 0.27 at Opacity 1, so it moves about 27% toward the target.
                // A vertex exactly at Radius gets weight 0 and stays unchanged.
                double t = 1.0 - (dist / R);
                double weight = Math.Pow(Math.Max(0, t), power) * flow;
                var lerped = Lerp(new Color4f(colors[i]), target, weight);
                colors.SetColor(i, ToDrawingColor(lerped));
            }
            return mesh;
        }

        /// <summary>
        /// Blends each channel linearly, alpha included; t is clamped to 0–1 so an Opacity above 1
        /// cannot overshoot the target.
        /// </summary>
        private static Rhino.Display.Color4f Lerp(Rhino.Display.Color4f from, Rhino.Display.Color4f to, double t)
        {
            double s = Math.Min(1.0, Math.Max(0.0, t));
            return new Rhino.Display.Color4f(
                (float)(from.R + (to.R - from.R) * s),
                (float)(from.G + (to.G - from.G) * s),
                (float)(from.B + (to.B - from.B) * s),
                (float)(from.A + (to.A - from.A) * s));
        }

        /// <summary>
        /// Scales 0–1 channels to 0–255 by truncation, so 0.999 becomes 254.
        /// </summary>
        private static System.Drawing.Color ToDrawingColor(Rhino.Display.Color4f c)
        {
            return System.Drawing.Color.FromArgb(
                (int)(c.A * 255),
                (int)(c.R * 255),
                (int)(c.G * 255),
                (int)(c.B * 255));
        }
    }
}
