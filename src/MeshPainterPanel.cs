/*
 * Provides the dockable Eto panel that edits the shared brush settings and starts or clears
 * painting. Each edit to the color picker or the three steppers builds a fresh BrushSettings,
 * stores it on the plug-in, writes it to disk and raises SettingsChanged. ApplySettings pushes
 * values the other way, from the plug-in's hotkey handler, behind a flag that keeps those writes
 * from triggering another save. The Pick Mesh and Clear Colors buttons hand off to the plug-in's
 * session methods, and EditorHasFocus lets the hotkey handler leave bracket keys to a focused
 * editor.
 */
using System;
using Eto.Forms;
using Eto.Drawing;
using Rhino;
using Rhino.UI;

namespace MeshPainter
{
    [System.Runtime.InteropServices.Guid("f1dc6ca5-6a5f-49fc-8f0f-e6b4d799f80f")]
    public sealed class MeshPainterPanel : Panel
    {
        /// <summary>
        /// Read from the Guid attribute on the class; the plug-in and the command use it to look
        /// the panel up.
        /// </summary>
        public static readonly Guid PanelId = typeof(MeshPainterPanel).GUID;

        private readonly ColorPicker _colorPicker;
        private readonly NumericStepper _radius;
        private readonly NumericStepper _feather;
        private readonly NumericStepper _opacity;
        private readonly Button _startButton;
        /// <summary>
        /// Set while ApplySettings writes values in, so RaiseChanged ignores the ValueChanged
        /// events those writes cause.
        /// </summary>
        private bool _suppressChanges;

        /// <summary>
        /// Raised after each user edit with a freshly built settings object.
        /// </summary>
        public event Action<BrushSettings> SettingsChanged;

        public MeshPainterPanel()
        {
            // Requires the plug-in to exist first, since Instance is set in the plug-in's
            // constructor.
            var settings = MeshPainterPlugIn.Instance.BrushSettings;

            _colorPicker = new ColorPicker { Value = ToEto(settings.Color) };
            // The stepper ranges bound what the panel can set: radius 0.1–500, feather and opacity
            // 0–1.
            _radius = new NumericStepper { MinValue = 0.1, MaxValue = 500.0, Increment = 0.5, Value = settings.Radius, DecimalPlaces = 2 };
            _feather = new NumericStepper { MinValue = 0.0, MaxValue = 1.0, Increment = 0.05, Value = settings.Feather, DecimalPlaces = 2 };
            _opacity = new NumericStepper { MinValue = 0.0, MaxValue = 1.0, Increment = 0.05, Value = settings.Opacity, DecimalPlaces = 2 };
            _startButton = new Button { Text = "Pick Mesh" };

            _colorPicker.ValueChanged += (_, _) => RaiseChanged();
            _radius.ValueChanged += (_, _) => RaiseChanged();
            _feather.ValueChanged += (_, _) => RaiseChanged();
            _opacity.ValueChanged += (_, _) => RaiseChanged();

            _startButton.Click += (_, _) =>
            {
                var doc = RhinoDoc.ActiveDoc;
                if (doc == null) return;
                // The session starts inside PushPickButton's callback; if it throws, the error is
                // reported and any partly started session is stopped.
                EtoExtensions.PushPickButton(this, (_, _) =>
                {
                    try { MeshPainterPlugIn.Instance.BeginPaintingSession(doc); }
                    catch (Exception ex)
                    {
                        RhinoApp.WriteLine("[MeshPainter] Failed to start painting: " + ex.Message);
                        MeshPainterPlugIn.Instance.StopPaintingSession();
                    }
                });
            };

            Content = BuildLayout();
        }

        private Control BuildLayout()
        {
            var layout = new DynamicLayout
            {
                DefaultPadding = new Eto.Drawing.Padding(10),
                Spacing = new Eto.Drawing.Size(8, 8)
            };
            // The trailing null in each row absorbs spare width so the controls keep their size;
            // the final Add(null) does the same vertically.
            layout.AddRow(new Label { Text = "Color", Width = 58 }, _colorPicker, null);
            layout.AddRow(new Label { Text = "Radius", Width = 58 }, _radius, null);
            layout.AddRow(new Label { Text = "Feather", Width = 58 }, _feather, null);
            layout.AddRow(new Label { Text = "Opacity", Width = 58 }, _opacity, null);
            layout.AddRow(new Button { Text = "Clear Colors", Command = new Command((_, _) => ClearActiveMeshColors()) }, _startButton, null);
            layout.Add(null);
            return layout;
        }

        private void RaiseChanged()
        {
            if (_suppressChanges) return;
            // Current() is called twice, so the plug-in and the event subscribers each get their
            // own instance.
            MeshPainterPlugIn.Instance.BrushSettings = Current();
            MeshPainterPlugIn.Instance.SaveBrushSettings();
            SettingsChanged?.Invoke(Current());
        }

        private void ClearActiveMeshColors()
        {
            // Clearing is confirmed first; any answer other than Yes leaves the colors as they
            // are.
            var result = Eto.Forms.MessageBox.Show(
                this,
                "Clear all painted vertex colors on the active mesh?",
                "Clear Mesh Colors",
                Eto.Forms.MessageBoxButtons.YesNo,
                Eto.Forms.MessageBoxType.Warning,
                Eto.Forms.MessageBoxDefaultButton.Default);

            if (result != DialogResult.Yes)
                return;

            // False means no session was running or its mesh could not be refreshed.
            if (!MeshPainterPlugIn.Instance.ClearActiveMeshColors())
            {
                RhinoApp.WriteLine("[MeshPainter] No active paint mesh to clear.");
            }
        }

        public void ApplySettings(BrushSettings settings)
        {
            // The flag is reset in finally, so a throwing setter cannot leave the panel ignoring
            // all later edits.
            _suppressChanges = true;
            try
            {
                _colorPicker.Value = ToEto(settings.Color);
                _radius.Value = settings.Radius;
                _feather.Value = settings.Feather;
                _opacity.Value = settings.Opacity;
            }
            finally
            {
                _suppressChanges = false;
            }
        }

        /// <summary>
        /// The hotkey handler calls this so bracket keys go to a focused editor instead of resizing
        /// the brush.
        /// </summary>
        public bool EditorHasFocus()
        {
            return _colorPicker.HasFocus
                || _radius.HasFocus
                || _feather.HasFocus
                || _opacity.HasFocus;
        }

        /// <summary>
        /// Builds a new object from the current control values on each call.
        /// </summary>
        public BrushSettings Current()
        {
            return new BrushSettings
            {
                Color = ToRhino(_colorPicker.Value),
                Radius = _radius.Value,
                Feather = _feather.Value,
                Opacity = _opacity.Value
            };
        }

        // Helpers to convert between Rhino/Rhino.UI color representations and Eto.Drawing.Color.
        private static Eto.Drawing.Color ToEto(Rhino.Display.Color4f rhinoColor)
        {
            // Both types use 0–1 float channels with alpha last, so values pass through unchanged
            // in each direction.
            return new Eto.Drawing.Color(
                rhinoColor.R,
                rhinoColor.G,
                rhinoColor.B,
                rhinoColor.A);
        }

        private static Rhino.Display.Color4f ToRhino(Eto.Drawing.Color c)
        {
            return new Rhino.Display.Color4f(c.R, c.G, c.B, c.A);
        }
    }
}
