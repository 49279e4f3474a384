// Written for the build: the Windows application object of this platform is not in this repository.
// Built from its callers in WxPlatformServices: the current application and its main window, which
// dialogs are owned by and UI actions are invoked on; the application that sets them is the host.
namespace Quaratia.Platform.Win32.WinApi
{
    public class WxApp
    {
        public static WxApp Current { get; set; } = new WxApp();

        public System.Windows.Forms.Form MainWindow { get; set; }
    }
}
