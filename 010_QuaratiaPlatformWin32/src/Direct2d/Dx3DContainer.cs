// Written for the build: the other half of Dx3DContainer is not in this repository. Init creates the
// Direct3D 11 device that the Direct2D device and the swap chains are made from; BGRA support is what
// Direct2D needs from it.
using SharpDX.Direct3D;
using SharpDX.Direct3D11;

namespace Quaratia.Platform.Win32.Direct2d
{
    public partial class Dx3DContainer
    {
        private void Init()
        {
            Device = new Device(DriverType.Hardware, DeviceCreationFlags.BgraSupport);
        }
    }
}
