// Written for the build: the clipboard of this platform is not in this repository. Built from its
// callers: the data object's native WinForms data goes to the system clipboard, and what the clipboard
// holds comes back wrapped in a data object.
using Quaratia.Platform.Win32.Direct2d;

namespace Quaratia.Platform.Win32.WinApi
{
    public class WxClipboard : IClipboard
    {
        public void SetDataObject(AxDataObject dataObject) =>
            System.Windows.Forms.Clipboard.SetDataObject(dataObject.Provider.NativeObject, true);

        public AxDataObject GetDataObject() => System.Windows.Forms.Clipboard.GetDataObject()?.ToAxDataObject();
    }
}
