// Written for the build: the base of this platform's native control adapters is not in this
// repository. Built from its one subclass, DxEditorScrollControlAdapter: it holds the windowless host
// and the Direct2D control that the adapter hands to the host as its native control.
using Quaratia.Platform.Controls;

namespace Quaratia.Platform.Win32.Direct2d
{
    public class DxNativeControlAdapter : INativeControlAdapter
    {
        public DxHost Host { get; set; }

        public IDxControl NativeControl { get; protected set; }

        object INativeControlAdapter.NativeControl => NativeControl;
    }
}
