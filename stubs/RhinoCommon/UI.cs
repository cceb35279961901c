// Stand-in for Rhino's Rhino.UI API and for the Eto platform that Rhino supplies (no Eto platform
// package can be had here). Controls keep their values in memory; nothing is shown on screen.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using Rhino.Display;
using Rhino.PlugIns;

namespace Rhino.UI
{
    public enum PanelType { PerDocument, System }

    public static class Panels
    {
        internal static readonly Dictionary<Guid, Type> Registered = new Dictionary<Guid, Type>();
        internal static readonly Dictionary<Guid, object> Open = new Dictionary<Guid, object>();

        /// <summary>
        /// plugin and type are not used; the icon stream is only opened to print whether it exists.
        /// </summary>
        public static void RegisterPanel(PlugIn plugin, Type panelType, string caption, Assembly iconAssembly, string iconResourceId, PanelType type)
        {
            using (var icon = iconAssembly.GetManifestResourceStream(iconResourceId))
                RhinoApp.WriteLine(icon != null
                    ? $"Panel \"{caption}\" registered with icon {iconResourceId}"
                    : $"Panel \"{caption}\" registered; icon resource {iconResourceId} is missing");
            Registered[panelType.GUID] = panelType;
        }

        public static void OpenPanel(Guid panelId)
        {
            if (!Open.ContainsKey(panelId) && Registered.TryGetValue(panelId, out var type))
                Open[panelId] = Activator.CreateInstance(type);
        }

        public static object GetPanel(Guid panelId) => Open.TryGetValue(panelId, out var panel) ? panel : null;
    }

    public static class ThemeSettings
    {
        public static class Frame
        {
            public static Eto.Drawing.Color Background { get; internal set; } = Eto.Drawing.Colors.White;
        }
    }

    public static class EtoExtensions
    {
        /// <summary>
        /// The handler is called at once; in Rhino the pick button also hides the dialog while the
        /// handler runs and shows it again afterwards.
        /// </summary>
        public static void PushPickButton(this Eto.Forms.Control control, EventHandler<EventArgs> handler) => handler(control, EventArgs.Empty);
    }

    public enum MouseButton { None, Left, Right, Middle }

    public class MouseCallbackEventArgs : EventArgs
    {
        public RhinoView View { get; internal set; }
        public System.Drawing.Point ViewportPoint { get; internal set; }
        public MouseButton MouseButton { get; internal set; }
        public bool Cancel { get; set; }
    }

    public abstract class MouseCallback
    {
        internal static readonly List<MouseCallback> Live = new List<MouseCallback>();

        public bool Enabled
        {
            get => Live.Contains(this);
            set { Live.Remove(this); if (value) Live.Add(this); }
        }

        protected virtual void OnMouseDown(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseMove(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseUp(MouseCallbackEventArgs e) { }

        /// <summary>
        /// Cancel is never read here, so setting it has no effect; in Rhino it keeps Rhino from
        /// handling the mouse event itself.
        /// </summary>
        internal static void Send(string kind, MouseCallbackEventArgs e)
        {
            foreach (var callback in Live.ToArray())
            {
                if (kind == "mousedown") callback.OnMouseDown(e);
                else if (kind == "mousemove") callback.OnMouseMove(e);
                else callback.OnMouseUp(e);
            }
        }
    }

    // The Eto platform: every Eto handler interface is served by a HandlerStandIn.
    internal sealed class EtoPlatformStandIn : Eto.Platform
    {
        public EtoPlatformStandIn()
        {
            foreach (var type in typeof(Eto.Widget).Assembly.GetTypes())
                if (type.IsInterface && type.Name == "IHandler")
                    Add(type, () => new HandlerStandIn(type).GetTransparentProxy());
        }

        public override string ID => "RhinoStandIn";
        public override bool IsDesktop => true;
    }

    // Keeps each property's value; setting Value or Color raises the control's change event through
    // its callback; Enabled and Visible are true until set; one control at a time has the focus.
    // A message box prints its text and reads the answer (Yes or No) from the input.
    internal sealed class HandlerStandIn : RealProxy, IRemotingTypeInfo
    {
        internal static HandlerStandIn Focused;
        private readonly Type _type;
        private readonly Dictionary<string, object> _values = new Dictionary<string, object> { ["Enabled"] = true, ["Visible"] = true };

        public HandlerStandIn(Type type) : base(type) => _type = type;

        public string TypeName { get; set; }

        public bool CanCastTo(Type fromType, object o) => fromType.IsAssignableFrom(_type);

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            var method = (MethodInfo)call.MethodBase;
            var name = method.Name;
            object result = null;
            if (name.StartsWith("set_"))
            {
                _values[name.Substring(4)] = call.Args[0];
                if (name == "set_Value" || name == "set_Color") RaiseChanged(name.Substring(4));
            }
            else if (name == "get_HasFocus") result = Focused == this;
            else if (name == "Focus") Focused = this;
            else if (name == "ShowDialog" && _type == typeof(Eto.Forms.MessageBox.IHandler)) result = AskYesNo();
            else if (!name.StartsWith("get_") || !_values.TryGetValue(name.Substring(4), out result))
                result = method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
            return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
        }

        private void RaiseChanged(string property)
        {
            if (!_values.TryGetValue("Widget", out var widget)) return;
            var callback = ((Eto.ICallbackSource)widget).Callback;
            callback.GetType().GetMethod("On" + property + "Changed")?.Invoke(callback, new[] { widget, EventArgs.Empty });
        }

        private Eto.Forms.DialogResult AskYesNo()
        {
            RhinoApp.WriteLine(_values["Text"] + " (Yes/No)");
            var answer = Console.ReadLine()?.Trim();
            return string.Equals(answer, "yes", StringComparison.OrdinalIgnoreCase) ? Eto.Forms.DialogResult.Yes : Eto.Forms.DialogResult.No;
        }
    }
}
