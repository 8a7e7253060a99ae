// Stand-in for the CAD program's SDK (RhinoCommon): plug-ins, dock panels and toolbar files.
// The stand-in host has no screen: a panel's state is kept, its control is never drawn.
using Rhino.PlugIns;

namespace Rhino.PlugIns
{
    public enum PlugInLoadTime
    {
        AtStartup = 2
    }

    public enum LoadReturnCode
    {
        Success = 0
    }

    /// <summary>The host creates the plug-in once, calls its load before any command and its
    /// shutdown when it closes.</summary>
    public abstract class PlugIn
    {
        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        protected virtual void OnShutdown() { }

        /// <summary>The host's part: calls OnLoad and reports its error message.</summary>
        public LoadReturnCode Load(out string errorMessage)
        {
            errorMessage = string.Empty;
            return OnLoad(ref errorMessage);
        }

        /// <summary>The host's part: calls OnShutdown.</summary>
        public void Shutdown() => OnShutdown();
    }
}

namespace Rhino.UI
{
    /// <summary>Registered dock panels and whether each is shown.</summary>
    public static class Panels
    {
        private static readonly Dictionary<Type, bool> Registered = new Dictionary<Type, bool>();

        public static void RegisterPanel(PlugIn plugin, Type panelType, string caption, System.Drawing.Icon icon) => Registered[panelType] = false;

        public static bool IsPanelVisible(Type panelType) => Registered.TryGetValue(panelType, out var visible) && visible;

        public static void OpenPanel(Type panelType)
        {
            if (Registered.ContainsKey(panelType)) Registered[panelType] = true;
        }

        public static void ClosePanel(Type panelType)
        {
            if (Registered.ContainsKey(panelType)) Registered[panelType] = false;
        }
    }

    public class ToolbarFile
    {
        internal ToolbarFile(string path) => Path = path;

        public string Path { get; }
    }

    /// <summary>The toolbar files the host has open.</summary>
    public class ToolbarFileCollection
    {
        private readonly List<ToolbarFile> _files = new List<ToolbarFile>();

        public ToolbarFile FindByPath(string path) => _files.FirstOrDefault(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase));

        public ToolbarFile Open(string path)
        {
            if (!File.Exists(path)) return null;
            var file = new ToolbarFile(path);
            _files.Add(file);
            return file;
        }
    }
}

namespace RhinoWindows.Controls
{
    /// <summary>Hosts a WPF element in a dock panel; the stand-in host draws no panel.</summary>
    public class WpfElementHost
    {
        public WpfElementHost(object wpfElement, Guid? panelId) { }
    }
}
