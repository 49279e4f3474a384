// Stand-in for the SharpDX.DirectComposition package (not served by the registry): the three
// DirectComposition objects that part 010 uses (device, window target, visual), written as SharpDX
// COM wrappers that call the same dcomp.dll interfaces through their vtables. Windows only.
using System;
using System.Runtime.InteropServices;

namespace SharpDX.DirectComposition
{
    /// <summary>IDCompositionDevice: creates targets and visuals and commits their changes.</summary>
    [Guid("C37EA93A-E7AA-450D-B16F-9746CB0407F3")]
    public partial class Device : ComObject
    {
        [DllImport("dcomp.dll")]
        private static extern int DCompositionCreateDevice(IntPtr dxgiDevice, ref Guid iid, out IntPtr device);

        public Device(SharpDX.DXGI.Device dxgiDevice)
        {
            var iid = typeof(Device).GUID;
            Result result = DCompositionCreateDevice(dxgiDevice?.NativePointer ?? IntPtr.Zero, ref iid, out var device);
            result.CheckError();
            NativePointer = device;
        }

        private unsafe IntPtr Method(int slot) => (*(IntPtr**)NativePointer)[slot];

        /// <summary>Commits all changes made to the device's objects (IDCompositionDevice::Commit).</summary>
        public unsafe void Commit()
        {
            var commit = (delegate* unmanaged[Stdcall]<IntPtr, int>)Method(3);
            ((Result)commit(NativePointer)).CheckError();
        }

        internal unsafe IntPtr CreateTargetForHwnd(IntPtr hwnd, bool topmost)
        {
            var create = (delegate* unmanaged[Stdcall]<IntPtr, IntPtr, int, IntPtr*, int>)Method(6);
            IntPtr target;
            ((Result)create(NativePointer, hwnd, topmost ? 1 : 0, &target)).CheckError();
            return target;
        }

        internal unsafe IntPtr CreateVisual()
        {
            var create = (delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, int>)Method(7);
            IntPtr visual;
            ((Result)create(NativePointer, &visual)).CheckError();
            return visual;
        }
    }

    /// <summary>IDCompositionTarget: binds a visual tree to a window.</summary>
    [Guid("eacdd04c-117e-4e17-88f4-d1b12b0e3d89")]
    public partial class Target : ComObject
    {
        private Visual _Root;

        public Target(IntPtr nativePtr) : base(nativePtr)
        {
        }

        public static Target FromHwnd(Device device, IntPtr hwnd, bool topmost) => new Target(device.CreateTargetForHwnd(hwnd, topmost));

        /// <summary>The root visual (IDCompositionTarget::SetRoot).</summary>
        public unsafe Visual Root
        {
            get => _Root;
            set
            {
                var setRoot = (delegate* unmanaged[Stdcall]<IntPtr, IntPtr, int>)(*(IntPtr**)NativePointer)[3];
                ((Result)setRoot(NativePointer, value?.NativePointer ?? IntPtr.Zero)).CheckError();
                _Root = value;
            }
        }
    }

    /// <summary>IDCompositionVisual: shows its content (here a swap chain) in the tree.</summary>
    [Guid("4d93059d-097b-4651-9a60-f0f25116e2f3")]
    public partial class Visual : ComObject
    {
        private ComObject _Content;

        public Visual(Device device) : base(device.CreateVisual())
        {
        }

        /// <summary>The visual's content (IDCompositionVisual::SetContent, slot 15).</summary>
        public unsafe ComObject Content
        {
            get => _Content;
            set
            {
                var setContent = (delegate* unmanaged[Stdcall]<IntPtr, IntPtr, int>)(*(IntPtr**)NativePointer)[15];
                ((Result)setContent(NativePointer, value?.NativePointer ?? IntPtr.Zero)).CheckError();
                _Content = value;
            }
        }
    }
}
