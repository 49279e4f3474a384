/*
 * Process-wide graphics state lives in static containers on Dx for Direct3D, Direct2D, DXGI,
 * DirectWrite and WIC. Dx.Init fills them, and the rest of the code reads them. Dx2DHwndContainer
 * builds per-window drawing state on top of Dx.D2D. With a DXGI swap chain it creates a Direct2D
 * device and a context that draws into the chain's back buffer; without one it falls back to an
 * HWND render target. Dx.Init therefore has to run before any window container is initialised.
 * WinFormsDataObjectWrapper forwards the platform data-object interface to a WinForms IDataObject.
 */
using Quaratia.Platform.Drawing;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DirectWrite;
using SharpDX.DXGI;
using DX = SharpDX;
using DWrite = SharpDX.DirectWrite;
using Factory = SharpDX.Direct2D1.Factory;
using FontFactory = SharpDX.DirectWrite.Factory;
using SWF = System.Windows.Forms;
using Quaratia.Win32Wrapper.Dxgi;
using System.Drawing;
using System.Drawing.Text;

namespace Quaratia.Platform.Win32.Direct2d
{
    public class Dx
    {
        public static Dx3DContainer D3D { get; private set; }
        public static Dx2DContainer D2D { get; private set; }
        public static DxDXGIContainer DXGI { get; private set; }
        public static DxDWriteContainer DWrite { get; private set; }
        public static DxWICContainer WIC { get; private set; }

        /// <summary>
        /// Replaces every container with a new instance, so calling it again drops references to
        /// the previous ones without disposing them here.
        /// </summary>
        public static void Init()
        {
            D3D = new Dx3DContainer();
            D2D = new Dx2DContainer();
            DXGI = new DxDXGIContainer();
            DWrite = new DxDWriteContainer();
            WIC = new DxWICContainer();
        }
    }

    public class Dx2DContainer
    {
        /// <summary>
        /// Single-threaded factory: callers share it without locking, so all Direct2D work through
        /// it must stay on one thread.
        /// </summary>
        public Factory Factory { get; private set; } = new Factory(SharpDX.Direct2D1.FactoryType.SingleThreaded, DEBUG);
        public SharpDX.Direct2D1.Factory1 Factory1 { get; }

        public const DebugLevel DEBUG = DebugLevel.None;

        public Dx2DContainer()
        {
            // The property initializer has already run, so Factory exists here; Factory1 is the
            // same factory queried for its newer interface, not a second factory.
            Factory1 = Factory.QueryInterface<SharpDX.Direct2D1.Factory1>();
        }
    }

    public class Dx2DHwndContainer : System.IDisposable
    {
        public DxDXGIHwndContainer DXGI { get; private set; }

        public SharpDX.Direct2D1.Device Device { get; private set; }
        public WindowRenderTarget Target { get; private set; }
        public SharpDX.Direct2D1.DeviceContext Context { get; private set; }

        /// <summary>
        /// The chain's presence picks the path. The swap-chain path needs a Direct2D device
        /// wrapping the chain's DXGI device. The fallback path builds a window render target and
        /// derives Context and Device from it, leaving DXGI null.
        /// </summary>
        public void Init(System.IntPtr handle, DxDXGIHwndContainer dxgi, Win32Wrapper.Drawing.Size size)
        {
            if (dxgi.Chain != null)
            {
                DXGI = dxgi;
                // Dx.D2D must already be set by Dx.Init, otherwise this line throws.
                Device = new SharpDX.Direct2D1.Device(Dx.D2D.Factory1, dxgi.Chain.GetDevice<SharpDX.DXGI.Device>());
                CreateContextDXGI();               
            }
            else
            {
                var rp = new RenderTargetProperties(new SharpDX.Direct2D1.PixelFormat(Format.B8G8R8A8_UNorm, SharpDX.Direct2D1.AlphaMode.Ignore))
                {
                    Usage = RenderTargetUsage.None,
                };
                // The target starts at 1x1 pixels and is resized to the real size right after
                // creation.
                var hrp = new HwndRenderTargetProperties()
                {
                    Hwnd = handle,
                    PresentOptions = PresentOptions.Immediately,
                    PixelSize = new SharpDX.Size2(1, 1),
                };
                Target = new WindowRenderTarget(Dx.D2D.Factory, rp, hrp);
                Target.Resize(new SharpDX.Size2(size.Width, size.Height));
                Context = Target.QueryInterface<SharpDX.Direct2D1.DeviceContext>();
                // MAX_DIMENSION is static, so each window that initialises or resizes overwrites
                // the value set by the previous one.
                DxImage.MAX_DIMENSION = Context.MaximumBitmapSize;
                Device = Context.Device;
            }
        }

        public void Dispose()
        {
            // A swap-chain container owns only Context and Device; a fallback container also owns
            // Target, which is disposed after the context queried from it.
            if (DXGI?.Chain != null) ReleaseSwapChain();
            else
            {
                Context?.Dispose(); Context = null;
                Target?.Dispose(); Target = null;
            }
            Device?.Dispose(); Device = null;
        }

        /// <summary>
        /// A new context is created and bound to back buffer 0 on every call, which is how Resize
        /// rebinds drawing to the chain's current buffer.
        /// </summary>
        private void CreateContextDXGI()
        {
            using var backBuffer = DXGI.Chain.GetBackBuffer<SharpDX.DXGI.Surface>(0);
            Context = new SharpDX.Direct2D1.DeviceContext(Device, DeviceContextOptions.None);
            DxImage.MAX_DIMENSION = Context.MaximumBitmapSize;
            var bitmapProperties = new BitmapProperties1
            {
                BitmapOptions = BitmapOptions.CannotDraw | BitmapOptions.Target,
                PixelFormat = new SharpDX.Direct2D1.PixelFormat(Format.B8G8R8A8_UNorm, SharpDX.Direct2D1.AlphaMode.Premultiplied),
            };
            // The local wrappers for the surface and bitmap are disposed at method exit, after the
            // bitmap has been set as the context target.
            using var d2dTarget = new Bitmap1(Context, backBuffer, bitmapProperties);
            Context.Target = d2dTarget;
        }

        public void ReleaseSwapChain()
        {
            if (DXGI?.Chain != null)
            {
                Context?.Dispose();
                Context = null;
            }
        }

        /// <summary>
        /// On the swap-chain path width and height are unused; the new context takes its size from
        /// the back buffer.
        /// </summary>
        public void Resize(int width, int height)
        {
            if (DXGI?.Chain != null)
            {
                CreateContextDXGI();
            }
            else
            {
                Target?.Resize(new Size2(width, height));
            }
        }
    }

    public partial class Dx3DContainer
    {
        public SharpDX.Direct3D11.Device Device { get; private set; }

        public Dx3DContainer()
        {
            Init();
        }
    }
    /// <summary>
    /// Each member passes straight through to the wrapped WinForms object, so a null obj only fails
    /// when a member is first called.
    /// </summary>
    public class WinFormsDataObjectWrapper : Quaratia.Platform.Win32.Core.IWindowsDataObject
    {
        public SWF.IDataObject DataObject { get; private set; }

        public WinFormsDataObjectWrapper(SWF.IDataObject obj)
        {
            DataObject = obj;
        }

        public object GetData(string format)
        {
            return DataObject.GetData(format);
        }

        public bool GetDataPresent(string format)
        {
            return DataObject.GetDataPresent(format);
        }

        public string[] GetFormats()
        {
            return DataObject.GetFormats();
        }

        public void SetData(string format, object data)
        {
            DataObject.SetData(format, data);
        }
    }
}
