// Headless stand-in for the CycleGUI UI library, which is not rebuilt here.
namespace CycleGUI
{
    public class Terminal
    {
        public static void RegisterRemotePanel(Func<Terminal, PanelBuilder.CycleGUIHandler> panelFor) { }
    }

    public class Viewport : Terminal
    {
        public void Exit() { }
    }

    // No web server runs; serving settings are accepted and dropped.
    public static class LeastServer
    {
        public static void SetFallbackProxy(int port) { }

        public static void AddServingFiles(string urlPrefix, string directory) { }
    }
}

namespace CycleGUI.Terminals
{
    // There is no local window: Headless is always true and Start returns at once.
    public static class LocalTerminal
    {
        public static bool Headless => true;

        public static void SetIcon(byte[] icon, string tooltip) { }

        public static void SetTitle(string title) { }

        public static void AddMenuItem(string text, Action onClick) { }

        public static void Start(bool minimizeToTray) { }

        public static void Terminate() { }
    }

    public static class WebTerminal
    {
        public static void Use(int port, byte[] icon = null) { }
    }
}

namespace CycleGUI.PlatformSpecific.Windows
{
    // No tray icon is created; MessageLoop returns at once.
    public class WindowsTray
    {
        public event Action OnDblClick;

        public void SetIcon(byte[] icon, string tooltip) { }

        public void AddMenuItem(string text, Action onClick) { }

        public void MessageLoop() { }

        public void Discard() { }
    }
}
