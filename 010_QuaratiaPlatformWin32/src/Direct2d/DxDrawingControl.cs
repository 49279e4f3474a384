/*
 * Runs a Direct2D-backed child window that draws bitmaps from paint-node hosts and from a tree of
 * sub controls, and sends Win32 mouse, gesture, drag and key input to those sub controls' hosts.
 * Create builds the window, sets its owner, creates the DXGI and Direct2D containers through
 * InitD2D, and registers it as an OLE drop target; Dispose takes these apart in the reverse order.
 * Painting starts from OnPaint, Update or Scroll and goes through SafeDoPaint into DoPaint.
 * DoPaint updates the sub control trees, then draws paint-node bitmaps, sub control bitmaps,
 * scrollbars and extensions, and presents the swap chain. Mouse input goes to CapturedControl
 * while one is set and otherwise to the result of hit-testing the tree. Key input goes to the host
 * of FocusedControl.
 */
using Quaratia.Event;
using Quaratia.Linq;
using Quaratia.MathLib;
using Quaratia.Platform.Drawing;
using Quaratia.Platform.RichTextServices;
using Quaratia.Platform.Services;
using Quaratia.Platform.Services.Collections;
using static Quaratia.Platform.Theme;
using Quaratia.Platform.WindowlessControls;
using Quaratia.Platform.Win32.WinApi;
using Quaratia.Utils;
using Quaratia.Utils.Drawing;
using Quaratia.Win32Wrapper.Core;
using Quaratia.Win32Wrapper.Drawing;
using Quaratia.Win32Wrapper.Gdi32;
using Quaratia.Win32Wrapper.Ole32;
using Quaratia.Win32Wrapper.User32;
using Quaratia.Win32Wrapper.Windows;
using SharpDX.DXGI;
using SharpDX.Mathematics.Interop;
using SharpDX.WIC;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Point = Quaratia.Platform.Drawing.Point;
using Rectangle = Quaratia.Win32Wrapper.Drawing.Rectangle;
using Size = Quaratia.Win32Wrapper.Drawing.Size;

namespace Quaratia.Platform.Win32.Direct2d
{
    public class DxDrawingControl : EventedWindowCore, IDxControl, IDxFocusable, IDropTarget
    {
        /// <summary>
        /// The window class is registered once for the type. CS_DBLCLKS is needed for double-click
        /// messages to reach OnMouseDoubleClick. CS_HREDRAW and CS_VREDRAW invalidate the whole
        /// client area on every resize.
        /// </summary>
        private static readonly WindowFactory FACTORY = WindowFactory.Create(nameof(DxDrawingControl), WindowClassStyles.CS_DBLCLKS | WindowClassStyles.CS_HREDRAW | WindowClassStyles.CS_VREDRAW);

        /// <summary>
        /// This control is the top of its own tree, so Root returns itself and Parent (below) is
        /// null.
        /// </summary>
        public DxDrawingControl Root { get { return this; } }

        IntPtr IDxControl.Handle { get { return Handle; } }

        public IDxControl Parent { get { return null; } }

        public Quaratia.Platform.Drawing.AxColor BackColor { get; set; } = ColorProfile.PrimaryBackgroundColor;

        private WxWindow _Window;
        /// <summary>
        /// The setter subscribes to Deactivate, so the owning window losing activation releases any
        /// mouse capture held here.
        /// </summary>
        public WxWindow Window { get { return _Window; } set { _Window = value; _Window.Deactivate += Window_Deactivate; } }

        /// <summary>
        /// Paint-node hosts are drawn in list order, before any sub control, so they sit underneath
        /// the sub controls.
        /// </summary>
        private List<DxPaintNodeHost> _PaintNodeHosts = new List<DxPaintNodeHost>();
        /// <summary>
        /// Top-level sub controls. They paint in list order, so later entries draw over earlier
        /// ones, and GetSubControlAt scans from the end so that the topmost control wins.
        /// </summary>
        private List<DxSubControl> _Children = new List<DxSubControl>();
        private bool _HasVerticalScroller = false;
        private bool _HasHorizontalScroller = false;
        /// <summary>
        /// Kept so that a device rebuild in SafeDoPaint creates the new swap chain with the same
        /// transparency setting.
        /// </summary>
        private bool _SupportTransparency = false;
        private AxWeakEvent<EventArgs> _GotFocus = new AxWeakEvent<EventArgs>();
        /// <summary>
        /// A bitmap that only grows and is shared through GetScrollBuffer. It was created on
        /// D2D.Context, so it is disposed before that context is disposed or replaced.
        /// </summary>
        private SharpDX.Direct2D1.Bitmap1 ScrollBuffer { get; set; }
        /// <summary>
        /// The paint-node hosts are exposed as the control's renderers, which is what Reset walks.
        /// </summary>
        public IEnumerable<DxRenderer> Renderers { get { return _PaintNodeHosts; } }
        // The root control has no host renderer of its own: its sub controls and paint nodes render.
        public DxHostRenderer Renderer { get { return null; } }

        public event EventHandler GotFocus { add { _GotFocus.Add(value, true); } remove { _GotFocus.Remove(value); } }

        private AxWeakEvent<AxKeyEventArgs> _CommandKeyPressed = new AxWeakEvent<AxKeyEventArgs>();
        public event EventHandler<AxKeyEventArgs> CommandKeyPressed { add { _CommandKeyPressed.Add(value, true); } remove { _CommandKeyPressed.Remove(value); } }
        /// <summary>
        /// Raised from OnKey only when the focused host left a key-down unhandled.
        /// </summary>
        void OnCommandKeyPressed(AxKeyEventArgs e) { _CommandKeyPressed.Invoke(this, e); }

        /// <summary>
        /// The horizontal scrollbar height is used for both scrollbar directions.
        /// </summary>
        private static double ScrollerSize
        {
            get
            {
                return AxPlatform.Information.HorizontalScrollBarHeight;
            }
        }

        /// <summary>
        /// Creates the window as a visible child of the parent's Windows Forms handle, so parent
        /// must be a Control or the cast throws. WS_EX_NOREDIRECTIONBITMAP gives the window no GDI
        /// redirection surface, so what is shown comes only from the swap chain that DoPaint
        /// presents.
        /// </summary>
        public static DxDrawingControl Create(WxWindow parent, bool supportTransparency, Quaratia.Platform.Drawing.Rect? rect = null)
        {
            var control = FACTORY.CreateWindow(() => new DxDrawingControl(), parent: ((System.Windows.Forms.Control)parent).Handle, styles: WindowStyles.WS_CHILD | WindowStyles.WS_VISIBLE,
                exStyles: WindowExStyles.WS_EX_NOREDIRECTIONBITMAP, constructionParams: new VisibleChildConstructionParams());

            // The position is applied before the client size is read, so the swap chain is created
            // at the final size.
            if (rect != null)
                control.SetPosition(rect.Value.ToWinRect());

            control.Window = parent;

            var size = control.GetClientRect().Size;

            control.InitD2D(size, supportTransparency);

            // Drag-drop is registered only after D2D exists. If registration fails, the window has
            // already been created when the exception is thrown.
            var result = Ole32Methods.RegisterDragDrop(control.Handle, control);

            if (result != HResult.Ok)
                throw new Exception("Failed to register drag.");

            return control;
        }

        /// <summary>
        /// DXGI must be set up first because D2D.Init takes the DXGI container. SafeDoPaint calls
        /// this again after device loss and replaces both containers.
        /// </summary>
        public void InitD2D(Size size, bool supportTransparency)
        {
            _SupportTransparency = supportTransparency;

            DXGI = new DxDXGIHwndContainer();
            DXGI.Init(this.Handle, size, supportTransparency);

            D2D = new Dx2DHwndContainer();
            D2D.Init(this.Handle, DXGI, size);
        }

        /// <summary>
        /// ReleaseCapture is overridden below, so this also tells the captured sub control's host
        /// that capture has ended.
        /// </summary>
        private void Window_Deactivate(object sender, EventArgs e)
        {
            this.ReleaseCapture();
        }

        public DxDXGIHwndContainer DXGI { get; private set; }
        public Dx2DHwndContainer D2D { get; private set; }

        /// <summary>
        /// The scroll buffer goes first because it belongs to D2D's context, and D2D goes before
        /// the DXGI container it was built on. After that, the drop target is revoked and the
        /// children are detached before the window itself is destroyed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            ScrollBuffer?.Dispose();
            ScrollBuffer = null;

            D2D.Dispose();
            D2D = null;
            DXGI.Dispose();
            DXGI = null;

            Ole32Methods.RevokeDragDrop(Handle);

            ClearChildren();

            base.Dispose(disposing);
        }

        /// <summary>
        /// Removes room for visible scrollbars from a size. For example, 500x300 with a vertical
        /// scroller and a ScrollerSize of 17 gives 483x300.
        /// </summary>
        private Quaratia.Platform.Drawing.Size OffsetForScrollbars(Quaratia.Platform.Drawing.Size s)
        {
            if (_HasVerticalScroller)
                s.Width -= ScrollerSize;
            if (_HasHorizontalScroller)
                s.Height -= ScrollerSize;
            return s;
        }

        public bool Visible
        {
            get { return this.IsVisible(); }
            set { User32Methods.ShowWindow(Handle, value ? ShowWindowCommands.SW_SHOW : ShowWindowCommands.SW_HIDE); }
        }

        /// <summary>
        /// Returns graphics that draw into the same device context DoPaint uses.
        /// </summary>
        public IGraphics GetGraphics(LineHeightOptions lineHeight)
        {
            return new DxGraphics(D2D.Context, lineHeight);
        }

        /// <summary>
        /// Builds a color with the given alpha (60 by default, which is translucent) and three
        /// random RGB bytes from the shared Random.
        /// </summary>
        public static Quaratia.Platform.Drawing.AxColor RandomColor(byte a = 60)
        {
            var rgb = new byte[3];
            _Rand.NextBytes(rgb);
            return Quaratia.Platform.Drawing.AxColor.FromArgb(a, rgb[0], rgb[1], rgb[2]);
        }

        static DxDrawingControl()
        {
            _Rand = new Random();
            imageNum = 0;
        }

        public Quaratia.Platform.Drawing.AxBrush RandomBrush { get { return new AxSolidBrush(RandomColor()); } }

        static Random _Rand;
        /// <summary>
        /// Counts consecutive DoPaint failures that are not device loss. It is reset to zero after
        /// each successful paint.
        /// </summary>
        int _ExceptionCount = 0;

        public Quaratia.Platform.Drawing.Size ClientSize
        {
            get { return this.GetClientSize().ToAxSize(); }
            set { SetSize(value.ToWinSize()); }
        }

        /// <summary>
        /// The rect always starts at the origin because it describes the client area; the setter
        /// moves the window inside its parent.
        /// </summary>
        public Quaratia.Platform.Drawing.Rect Rect
        {
            get { return new Quaratia.Platform.Drawing.Rect(Quaratia.Platform.Drawing.Point.EMPTY, ClientSize); }
            set { base.SetPosition(value.ToWinRect()); }
        }

        /// <summary>
        /// Scroll delta gathered since the last frame; DoPaint clears it after presenting.
        /// </summary>
        Point _ScrollToApply;
        bool _HasBeenRendered = false;
        /// <summary>
        /// Guards OnPaint against running again while it is already painting.
        /// </summary>
        bool _IsPainting = false;


        public DxHost Host { get; set; }

        public void AddPaintNodeHost(DxPaintNodeHost paintHost)
        {
            _PaintNodeHosts.Add(paintHost);
        }

        public void RemovePaintNodeHost(DxPaintNodeHost paintHost)
        {
            _PaintNodeHosts.Remove(paintHost);
        }

        public IReadOnlyList<DxSubControl> Children { get { return _Children; } }

        /// <summary>
        /// Adding or removing a child also sets or clears its Parent back-link, so the tree stays
        /// consistent both ways.
        /// </summary>
        public void AddControl(DxSubControl subControl)
        {
            _Children.Add(subControl);
            subControl.Parent = this;
        }

        public void RemoveControl(DxSubControl subControl)
        {
            _Children.Remove(subControl);
            subControl.Parent = null;
        }

        /// <summary>
        /// Detaches each child before emptying the list so no child keeps pointing at a disposed
        /// control.
        /// </summary>
        void ClearChildren()
        {
            foreach (var child in _Children)
                child.Parent = null;
            _Children.Clear();
        }

        /// <summary>
        /// A null rect invalidates the whole client area. Otherwise only the given rect, converted
        /// to a Win32 rectangle, is invalidated.
        /// </summary>
        public void Invalidate(Quaratia.Platform.Drawing.Rect? r = null)
        {
            if (r != null)
            {
                var rr = r.Value.ToWinRect();
                base.Invalidate(ref rr);
            }
            else
            {
                base.Invalidate();
            }
        }

        static int imageNum;

        /// <summary>
        /// Reallocates when the buffer is missing or smaller than s in either dimension. Each new
        /// dimension is the larger of the old one and 1.1 times the request. For example, an old
        /// 400x300 buffer with a 500x200 request becomes max(400,550) x max(300,220) = 550x300. The
        /// old bitmap is disposed, so callers must not hold a buffer from an earlier call.
        /// </summary>
        public SharpDX.Direct2D1.Bitmap1 GetScrollBuffer(Quaratia.Platform.Drawing.Size s)
        {
            var buff = ScrollBuffer;
            if (buff == null || buff.Size.Width < s.Width || buff.Size.Height < s.Height)
            {
                var buffSize = buff?.Size.ToAxSize() ?? Quaratia.Platform.Drawing.Size.EMPTY;

                ScrollBuffer?.Dispose();

                var newSize = new Quaratia.Platform.Drawing.Size(Math.Max(buffSize.Width, s.Width * 1.1), Math.Max(buffSize.Height, s.Height * 1.1));

                buff = ScrollBuffer = new SharpDX.Direct2D1.Bitmap1(D2D.Context, newSize.ToSize2(), DxHelpers.DEFAULT_BITMAP_PROPERTIES);
            }

            return buff;
        }

        public Point ScrollOffset { get; private set; }
        /// <summary>
        /// The delta is added to both the pending scroll and the lasting offset. With
        /// updateImmediately, a frame is painted synchronously with an empty invalid-rect list, and
        /// then the window is invalidated anyway so WM_PAINT follows.
        /// </summary>
        public void Scroll(double dx, double dy, bool updateImmediately = true)
        {
            var d = new Point(dx, dy);
            _ScrollToApply += d;
            ScrollOffset += d;
            var controlInvalidRects = new List<Quaratia.Platform.Drawing.Rect>();

            if (updateImmediately)
            {
                SafeDoPaint(controlInvalidRects);
            }

            Invalidate();
        }

        /// <summary>
        /// The swap chain is resized first so that hosts reacting to the resize render into buffers
        /// of the new size.
        /// </summary>
        protected override void OnSize(ref SizePacket packet)
        {
            UpdateState();
            Host?.OnContainerResize();
            Host?.DoHost_Resize();
            base.OnSize(ref packet);
        }

        /// <summary>
        /// Returns early while D2D is null, for example on size messages that arrive before InitD2D
        /// or after Dispose. The Direct2D target is released before DXGI resizes the swap chain
        /// because the buffers cannot be resized while still referenced, and then D2D is bound
        /// again at the new size.
        /// </summary>
        void UpdateState()
        {
            if (D2D == null) return;
            var clientSize = GetClientSize();

            D2D.ReleaseSwapChain();
            DXGI.Resize(clientSize.Width, clientSize.Height);
            D2D.Resize(clientSize.Width, clientSize.Height);

            _PaintNodeHosts.ForEach(x => x.UpdateSize());

            foreach (var child in _Children)
                child.UpdateRenderers();
        }

        /// <summary>
        /// Prefers the owning window's tracked DPI. Without an owner it asks Win32, which returns 0
        /// on failure, and 96 is used in that case.
        /// </summary>
        public int Dpi
        {
            get
            {
                if (Window != null)
                    return Window.CurrentDpi;
                var result = User32Methods.GetDpiForWindow(Handle);
                if (result == 0)
                    return 96;
                return result;
            }
        }

        /// <summary>
        /// Updates depth-first: the control, then its renderers, then each child subtree.
        /// </summary>
        void Update(DxSubControl con)
        {
            con.Update();
            foreach (var sct in con.Renderers)
                sct.Update();
            foreach (var child in con.Children)
                Update(child);
        }

        /// <summary>
        /// Draws one sub control's renderer bitmaps, then its children. The clip is in root
        /// coordinates, and a hidden control skips its whole subtree.
        /// </summary>
        void Paint(DxSubControl con, Point currentOffset, Quaratia.Platform.Drawing.Rect clip)
        {
            if (!con.Visible)
                return;

            var location = currentOffset + con.Rect.Location;

            foreach (var sct in con.Renderers)
            {
                if (sct.Bitmap != null)
                {
                    // find uncovered rect first

                    var sourceRect = new Quaratia.Platform.Drawing.Rect(location, sct.UsedSize)
                                             .Intersection(clip)
                                             - location;

                    if (sourceRect.Width <= 0 || sourceRect.Height <= 0)
                        continue;
                    // The destination uses the location rounded to whole pixels, so bitmaps are
                    // not resampled across fractional offsets.
                    var destRect = sourceRect + location.Round(0, MidpointRounding.AwayFromZero);

                    // A zoom within 1e-05 of 1 counts as unzoomed.
                    if (!MathAdditions.DeltaEquals(sct.CurrentZoom, 1.0, 1e-05))
                    {
                        if (sct.CurrentZoom < 1.0)
                        {
                            // Below 1, the whole bitmap shrinks into the destination, shifted
                            // toward the anchor. For example, zoom 0.5, anchor (200,0) and scale 1
                            // move the destination by (100,0) and halve its size.
                            destRect.Location += sct.ZoomAnchor * con.Scale() * (1.0 - sct.CurrentZoom);
                            destRect.Size *= sct.CurrentZoom;
                        }
                        else
                        {
                            // Above 1, only part of the bitmap is sampled. For example, zoom 2,
                            // anchor (200,100) and scale 1 give a source origin of (100,50) and
                            // half the size, so that part fills the destination.
                            sourceRect.Location = sct.ZoomAnchor * con.Scale() * (1.0 - (1.0 / sct.CurrentZoom));
                            sourceRect.Size /= sct.CurrentZoom;
                        }
                    }

                    D2D.Context.DrawBitmap(sct.Bitmap, destRect.ToRawRectangleF(), 1.0f, SharpDX.Direct2D1.BitmapInterpolationMode.Linear, sourceRect.ToRawRectangleF());
                }
            }
            // Children get this control's location as their offset and a clip narrowed to this
            // control's rect in root coordinates.
            foreach (var child in con.Children)
                Paint(child, location, clip.Intersection(con.Rect + currentOffset));
        }

        /// <summary>
        /// On D2DERR_RECREATE_TARGET, every device-bound object is rebuilt: the buffer, both
        /// containers and the bitmap cache, and Reset makes the renderers recreate their bitmaps.
        /// The failed frame is not retried here. Other failures are rethrown until the tenth in a
        /// row, which logs the error, shows a message box and exits the application.
        /// </summary>
        void SafeDoPaint(List<Quaratia.Platform.Drawing.Rect> controlInvalidRects)
        {
            try
            {
                DoPaint(controlInvalidRects);
                _ExceptionCount = 0;
            }
            catch (Exception ex)
            {
                const int D2DERR_RECREATE_TARGET = unchecked((int)0x8899000C);
                if (ex.HResult == D2DERR_RECREATE_TARGET)
                {
                    ScrollBuffer?.Dispose();
                    ScrollBuffer = null;

                    D2D.Dispose();
                    DXGI.Dispose();

                    InitD2D(this.ClientSize.ToWinSize(), _SupportTransparency);

                    DxImage.ClearDirect2DBitmapCache();
                    Reset();
                }
                else
                {
                    _ExceptionCount++;
                    if (_ExceptionCount < 10)
                        throw;
                    else
                    {
                        Quaratia.IO.Logging.LogError("More than 10 errors thrown attempting DxDrawingControl.DoPaint \n" + ex.StackTrace.ToString());
                        AxPlatform.Services.ShowMessageBox(Quaratia.International.Local.GetString("An error has caused Quaratia RP to shut down. Please email support@product.example to troubleshoot. Let us know what you were doing when the error occurred, and send us the error log from this location:\n\n" + Quaratia.IO.Logging.LogPath + "\n\nTo continue working, re-launch Quaratia RP."), Quaratia.International.Local.GetString("Quaratia RP needs to close"), AxMessageBoxButtons.OK, AxMessageBoxIcon.Warning);
                        System.Windows.Forms.Application.Exit();
                    }
                }
            }
        }

        /// <summary>
        /// Called after a device rebuild so each paint-node host and each top-level sub control
        /// drops resources tied to the old device.
        /// </summary>
        public void Reset()
        {
            foreach (var rend in this.Renderers)
                rend.Reset();
            foreach (var con in this.Children)
                con.Reset();
        }

        /// <summary>
        /// The nested usings end the draw and restore the graphics state before Present runs.
        /// Drawing order sets stacking: background, paint nodes, sub control bitmaps, scrollbars,
        /// then extensions.
        /// </summary>
        void DoPaint(List<Quaratia.Platform.Drawing.Rect> controlInvalidRects)
        {
            var clientRect = GetClientRect().ToAxRect();
            using (DxPerfTool.Log(DxEvent.DrawingControlRender))
            using (DxHelpers.TrapDraw(D2D.Context))
            using (var g = new DxGraphics(D2D.Context, LineHeightOptions.Root, controlInvalidRects, Rect))
            using (g.TrapSave())
            {
                // Updates run before anything is drawn, so the bitmaps composited below are
                // current for this frame.
                foreach (var control in _Children)
                    Update(control);

                using (DxPerfTool.Log(DxEvent.DrawingControlBackground))
                    g.Clear(BackColor);

                foreach (var paintHost in _PaintNodeHosts)
                {
                    using (DxPerfTool.Log(DxEvent.PaintNodeComposite, paintHost.PaintNode.Name))
                    {
                        if (paintHost.Bitmap != null)
                        {
                            D2D.Context.DrawBitmap(paintHost.Bitmap, 1.0f, SharpDX.Direct2D1.BitmapInterpolationMode.Linear);
                        }
                    }
                }

                // The scrollbars of each top-level child's children are drawn after that child's
                // whole bitmap tree, so they appear above its content.
                foreach (var child in _Children)
                {
                    Paint(child, Quaratia.Platform.Drawing.Point.EMPTY, this.Rect);
                    foreach (var dummy in child.Children)
                        dummy.PaintScrollbars(g);
                }

                // Observers that implement IDxControlExtension draw last, on top of everything
                // else.
                foreach (var ichc in Observers)
                {
                    IDxControlExtension paintable = ichc as IDxControlExtension;

                    if (paintable != null)
                    {
                        paintable.DxPaint(g, controlInvalidRects);
                    }
                }
            }

            // Present(0) shows the frame without waiting for vertical sync. It is skipped when no
            // swap chain exists.
            if (DXGI.Chain != null)
                DXGI.Chain.Present(0, SharpDX.DXGI.PresentFlags.None);

            _ScrollToApply = Quaratia.Platform.Drawing.Point.EMPTY;
        }

        /// <summary>
        /// Paints a frame synchronously, outside WM_PAINT, with no invalid rects.
        /// </summary>
        public void Update()
        {
            var controlInvalidRects = new List<Quaratia.Platform.Drawing.Rect>();
            SafeDoPaint(controlInvalidRects);
        }

        /// <summary>
        /// Sets the painting flag and returns a disposable that clears it, so the flag is reset
        /// even if painting throws.
        /// </summary>
        private IDisposable TrapPaint()
        {
            _IsPainting = true;
            return new Trapper(new AxAction(() => { _IsPainting = false; }));
        }

        /// <summary>
        /// A WM_PAINT that arrives while painting is already in progress is ignored.
        /// </summary>
        protected override void OnPaint(ref PaintPacket packet)
        {
            if (_IsPainting)
                return;

            // _IsPainting is false at this point, so the trap is always set and then cleared on
            // exit.
            using (_IsPainting ? (IDisposable)null : TrapPaint())
            {
                // The update region is copied out as a list of rectangles, and the GDI region
                // handle is freed right after. The frame is painted only when GetUpdateRect
                // reports a non-empty update area.
                var rgn = Gdi32Methods.CreateRectRgn(0, 0, 0, 0);
                User32Methods.GetUpdateRgn(this.Handle, rgn, false);

                var rects = Gdi32Helpers.GetRectsFromRegion(rgn).Select(x => x.ToAxRect()).ToList();

                Gdi32Methods.DeleteObject(rgn);

                Rectangle r = new Rectangle();
                if (User32Methods.GetUpdateRect(Handle, ref r, false))
                {
                    SafeDoPaint(rects);
                }
            }

            base.OnPaint(ref packet);
        }

        /// <summary>
        /// Writes a bitmap to a numbered PNG file, using a static counter, at 96 DPI through WIC.
        /// The frame must be committed before the encoder.
        /// </summary>
        public static void SaveBitmap(SharpDX.Direct2D1.Bitmap b, SharpDX.Direct2D1.Device device)
        {
            if (!Directory.Exists("c:\\temp\\debugImages\\"))
                Directory.CreateDirectory("c:\\temp\\debugImages\\");

            using (var fileStream = File.Create($"c:\\temp\\debugImages\\{imageNum++}.png"))
            using (var imagingFactory = Dx.WIC.Factory.QueryInterface<ImagingFactory2>())
            using (var bitmapEncoder = new BitmapEncoder(imagingFactory, AxImageFormat.PNG.ToContainerFormat(true)))
            {
                bitmapEncoder.Initialize(fileStream);
                using (var bitmapFrameEncode = new BitmapFrameEncode(bitmapEncoder))
                {
                    bitmapFrameEncode.Initialize();
                    using (var imageEncoder = new ImageEncoder(imagingFactory, device))
                    {
                        var imageParameters = new ImageParameters(DxHelpers.DEFAULT_PIXEL_FORMAT, 96f, 96f, 0f, 0f, b.PixelSize.Width, b.PixelSize.Height);
                        imageEncoder.WriteFrame(b, bitmapFrameEncode, imageParameters);
                    }
                    bitmapFrameEncode.Commit();
                    bitmapEncoder.Commit();
                }
            }
        }

        /// <summary>
        /// p is in the parent's coordinates and is turned into con's coordinates before the
        /// children are searched. Returns the deepest visible control containing the point, or con
        /// itself when no child does, or null when con is hidden or misses the point.
        /// </summary>
        private IDxControl GetSubControlAt(IDxControl con, Point p)
        {
            if (con.Visible)
            {
                if (con.Rect.Contains(p))
                {
                    p -= con.Rect.Location;
                    for (int i = con.Children.Count - 1; i >= 0; i--)
                    {
                        var child = con.Children[i];
                        var ret = GetSubControlAt(child, p);
                        if (ret != null)
                            return ret;
                    }
                    return con;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns true once the point lies inside a visible control, even if no host handled it,
        /// which stops the search among siblings. Children are tried in list order with the
        /// location made relative to this control. The first host reached gets the event scaled by
        /// 1 / Scale(), and the trap restores the location and scale afterward.
        /// </summary>
        bool RouteEventHelper(IDxControl con, Action<DxHost, MouseEventArgs> action, MouseEventArgs e)
        {
            if (!con.Visible)
                return false;
            if (con.Rect.Contains(e.Location))
            {
                using (e.TrapLocation(e.Location - con.Rect.Location))
                {
                    // The children are copied to a list so a handler can change them while routing
                    // continues.
                    foreach (var i in con.Children.ToList())
                    {
                        if (RouteEventHelper(i, action, e))
                        {
                            return true;
                        }
                    }
                    if (con.Host != null)
                    {
                        using (e.TrapScale(1.0 / this.Scale()))
                        {
                            action(con.Host, e);
                            return true;
                        }
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Visits every host in the tree depth-first.
        /// </summary>
        void RouteEventHelper(IDxControl con, Action<DxHost> action)
        {
            if (con.Host != null)
                action(con.Host);
            foreach (var child in con.Children)
                RouteEventHelper(child, action);
        }

        /// <summary>
        /// While a control holds capture, it gets every mouse event with the location made relative
        /// to its absolute position, wherever the pointer is.
        /// </summary>
        void RouteEvent(Action<DxHost, MouseEventArgs> action, MouseEventArgs e)
        {
            if (CapturedControl != null)
            {
                using (e.TrapLocation(e.Location - CapturedControl.AbsoluteLocation))
                using (e.TrapScale(1.0 / this.Scale()))
                {
                    action(CapturedControl.Host, e);
                }
            }
            else
            {
                RouteEventHelper(this, action, e);
            }
        }

        /// <summary>
        /// Non-positional events go only to the captured host if there is one, and otherwise to
        /// every host.
        /// </summary>
        protected void RouteEvent(Action<DxHost> action)
        {
            if (CapturedControl != null)
            {
                action(CapturedControl.Host);
            }
            else
            {
                RouteEventHelper(this, action);
            }
        }
        DxSubControl _MouseDownScrollBarControl;

        bool _ScrollBarCaptured = false;

        /// <summary>
        /// Remembers the control under the pointer even when its scrollbar does not take the click.
        /// Returns true only when a scrollbar took the click.
        /// </summary>
        bool ScrollBarMouseDown(Point mousePoint)
        {
            var control = GetSubControlAt(this, mousePoint);

            _MouseDownScrollBarControl = control as DxSubControl;

            return _MouseDownScrollBarControl?.ScrollBarMouseDown(mousePoint) == true;
        }

        void ScrollBarMouseUp()
        {
            _MouseDownScrollBarControl?.ScrollBarMouseUp();
            _MouseDownScrollBarControl = null;
        }

        MouseEventArgs _LastMouseEventArgs;

        /// <summary>
        /// This calls hit-testing directly rather than RouteEvent, so capture does not redirect
        /// double clicks.
        /// </summary>
        protected override void OnMouseDoubleClick(ref MouseDoubleClickPacket packet)
        {
            var e = packet.ToMouseEventArgs();
            _LastMouseEventArgs = e;

            // double clicks are fired AFTER MouseDown
            RouteEventHelper(this, (host, args) => host.DoHost_MouseDown(args), e);
            RouteEventHelper(this, (host, args) => host.DoHost_MouseDoubleClick(args), e);
            base.OnMouseDoubleClick(ref packet);
        }

        /// <summary>
        /// A scrollbar takes a press ahead of the hosts. The matching release goes to that
        /// scrollbar when it captured the press, and to the hosts otherwise. The flag is cleared on
        /// every release.
        /// </summary>
        protected override void OnMouseButton(ref MouseButtonPacket packet)
        {
            var e = packet.ToMouseEventArgs();

            if (packet.IsButtonDown)
            {
                _ScrollBarCaptured = ScrollBarMouseDown(e.Location);
                _LastMouseEventArgs = e;
                if (!_ScrollBarCaptured)
                    RouteEvent((host, args) => host.DoHost_MouseDown(args), e);
            }
            else
            {
                _LastMouseEventArgs = null;
                if (_ScrollBarCaptured)
                    ScrollBarMouseUp();
                else
                    RouteEvent((host, args) => host.DoHost_MouseUp(args), e);

                _ScrollBarCaptured = false;
            }
            base.OnMouseButton(ref packet);
        }

        bool MouseIsOverWindow { get; set; }
        IDxControl CurrentMouseOverTarget { get; set; }

        /// <summary>
        /// Lets the control under the pointer check its hot zones. When the target changes, the old
        /// host may hide its scrollbars and the new one may show them.
        /// </summary>
        void UpdateMouseOverControl(Point mousePoint)
        {
            var control = GetSubControlAt(this, mousePoint);
            (control as DxSubControl)?.CheckHotZones(mousePoint);

            // The target follows the control under the pointer; ClearMouseOverControl on mouse
            // leave is what resets it.
            if (control != CurrentMouseOverTarget)
            {
                CurrentMouseOverTarget?.Host?.HideScrollbarsIfNecessary();

                CurrentMouseOverTarget = control;

                CurrentMouseOverTarget?.Host?.ShowScrollbarsIfNecessary();
            }
        }

        /// <summary>
        /// Lets the last target hide its scrollbars and forgets it, so the next move into the
        /// window shows them again.
        /// </summary>
        void ClearMouseOverControl()
        {
            CurrentMouseOverTarget?.Host?.HideScrollbarsIfNecessary();

            CurrentMouseOverTarget = null;
        }

        /// <summary>
        /// TrackMouseEvent is armed once on each entry so WM_MOUSELEAVE arrives. OnMouseLeave
        /// clears the flag so the next move arms it again. A scrollbar drag receives the move
        /// first, and the move still goes to the hosts afterward.
        /// </summary>
        protected override void OnMouseMove(ref MousePacket packet)
        {
            if (!MouseIsOverWindow)
            {
                var tme = new TrackMouseEventOptions
                {
                    Size = 24,
                    Flags = TrackMouseEventFlags.TME_LEAVE,
                    TrackedHwnd = this.Handle
                };
                User32Methods.TrackMouseEvent(ref tme);
                MouseIsOverWindow = true;
            }
            UpdateMouseOverControl(packet.Point.ToAxPoint());

            if (_ScrollBarCaptured)
                _MouseDownScrollBarControl.ScrollBarMouseMove(packet.Point.ToAxPoint());

            var e = packet.ToMouseEventArgs();

            if (packet.IsButtonDown)
                _LastMouseEventArgs = e;

            RouteEvent((host, args) => host.DoHost_MouseMove(args), e);
            base.OnMouseMove(ref packet);
        }

        /// <summary>
        /// Wheel messages carry screen coordinates, so the point is converted to client coordinates
        /// before routing.
        /// </summary>
        protected override void OnMouseWheel(ref MouseWheelPacket packet)
        {
            Point sc = ScreenToClient(packet.Point.ToAxPoint());
            RouteEvent((host, args) => host.DoHost_MouseWheel(args), packet.ToMouseEventArgs(sc));
            base.OnMouseWheel(ref packet);
        }

        /// <summary>
        /// The leave goes to every host, or only to the captured one, after the mouse-over state is
        /// reset.
        /// </summary>
        protected override void OnMouseLeave(ref Packet packet)
        {
            MouseIsOverWindow = false;
            ClearMouseOverControl();
            RouteEvent((host) => host.DoHost_MouseLeave());
            base.OnMouseLeave(ref packet);
        }

        /// <summary>
        /// Converts through a zero-size rectangle because the wrapper converts rectangles; only its
        /// top-left corner is used.
        /// </summary>
        public Point ClientToScreen(Point clientPoint)
        {
            var rect = new Quaratia.Platform.Drawing.Rect(clientPoint, Quaratia.Platform.Drawing.Size.EMPTY).ToWinRect();
            var s = this.ClientToScreen(ref rect);
            return new Point(s.Left, s.Top);
        }

        public Point ScreenToClient(Point screenPoint)
        {
            var rect = new Quaratia.Platform.Drawing.Rect(screenPoint, new Quaratia.Platform.Drawing.Size(0, 0)).ToWinRect();
            var s = this.ScreenToClient(ref rect);
            return new Point(s.Left, s.Top);
        }

        /// <summary>
        /// BEGIN clears the last argument so the first ZOOM step of a gesture produces a zero
        /// delta.
        /// </summary>
        protected override void OnGesture(ref GesturePacket packet)
        {
            GestureInfo info = new GestureInfo();
            packet.GetInfo(ref info);
            if (info.dwID == GestureId.BEGIN)
            {
                _LastZoomArg = 0;
            }
            else if (info.dwID == GestureId.ZOOM || info.dwID == GestureId.END)
            {
                DoPinchZoom(info);
            }
        }

        const long ULL_ARGUMENTS_BIT_MASK = 0x00000000FFFFFFFF;
        bool _IsZooming = false;
        Point _ZoomStartPoint;
        long _LastZoomArg;

        /// <summary>
        /// For a zoom gesture, ullArguments holds the distance between the two touch points. Each
        /// step sends the change in distance divided by 1000; for example, going from 30000 to
        /// 31500 gives 1.5. The start point is fixed at the first ZOOM step, and END sends a final
        /// zero-delta event with its flag set and ends the zoom.
        /// </summary>
        void DoPinchZoom(GestureInfo info)
        {
            MouseEventArgs e;
            if (info.dwID == GestureId.ZOOM)
            {
                if (!_IsZooming)
                {
                    _IsZooming = true;
                    _ZoomStartPoint = ScreenToClient(new Point(info.ptsLocation.X, info.ptsLocation.Y));
                }

                var zoomArg = (_LastZoomArg != 0 ? (info.ullArguments - _LastZoomArg) / 1000.0 : 0);
                _LastZoomArg = info.ullArguments;
                e = info.ToMouseEventArgs(_ZoomStartPoint, zoomArg, false);
            }
            else
            {
                e = info.ToMouseEventArgs(_ZoomStartPoint, 0, true);
                _IsZooming = false;
            }
            RouteEvent((host, args) => host.DoHost_PinchZoom(args), e);
        }

        AxDataObject CurrentDataObject { get; set; }
        IDxControl CurrentDragTarget { get; set; }

        /// <summary>
        /// Takes a screen point and hit-tests it in client coordinates. When the target changes,
        /// the previous host gets DragLeave.
        /// </summary>
        void UpdateDragControl(Point screenPoint)
        {
            var clientPoint = ScreenToClient(screenPoint);
            var control = GetSubControlAt(this, clientPoint);

            if (control != CurrentDragTarget)
            {
                CurrentDragTarget?.Host.DoHost_DragLeave();
                CurrentDragTarget = control;
            }
        }

        /// <summary>
        /// OLE passes pt in screen coordinates. The target is cleared first so no stale host gets a
        /// DragLeave. Exceptions are swallowed and S_OK is always returned, leaving pdwEffect as
        /// passed.
        /// </summary>
        uint IDropTarget.DragEnter(System.Runtime.InteropServices.ComTypes.IDataObject pDataObj, int grfKeyState, Win32Wrapper.Drawing.Point pt, ref int pdwEffect)
        {
            try
            {
                CurrentDragTarget = null;

                var p = pt.ToAxPoint();
                UpdateDragControl(p);
                CurrentDataObject = pDataObj.ToAxDataObject();
            }
            catch (Exception) { }

            return (uint)HResult.Ok;
        }

        /// <summary>
        /// The point passed on is still in screen coordinates; only UpdateDragControl converts it.
        /// The effect the host sets on e is written back to OLE.
        /// </summary>
        uint IDropTarget.DragOver(int grfKeyState, Win32Wrapper.Drawing.Point pt, ref int pdwEffect)
        {
            try
            {
                var clientPoint = pt.ToAxPoint();
                UpdateDragControl(clientPoint);

                var e = new AxDragEventArgs(CurrentDataObject, (AxDragDropEffects)pdwEffect, 0, clientPoint);

                CurrentDragTarget?.Host.DoHost_DragOver(e);

                pdwEffect = (int)e.Effect;
            }
            catch (Exception) { }

            return (uint)HResult.Ok;
        }

        /// <summary>
        /// Drops the data object and sends DragLeave to the current target before forgetting it.
        /// </summary>
        uint IDropTarget.DragLeave()
        {
            try
            {
                CurrentDataObject = null;
                CurrentDragTarget?.Host.DoHost_DragLeave();
                CurrentDragTarget = null;
            }
            catch (Exception) { }
            return (uint)HResult.Ok;
        }

        /// <summary>
        /// The host's chosen effect is returned to OLE. If anything throws, the effect becomes 0 so
        /// the source treats the drop as not done.
        /// </summary>
        uint IDropTarget.Drop(object pDataObj, int grfKeyState, Win32Wrapper.Drawing.Point pt, ref int pdwEffect)
        {
            try
            {
                var clientPoint = pt.ToAxPoint();
                UpdateDragControl(clientPoint);

                var e = new AxDragEventArgs(CurrentDataObject, (AxDragDropEffects)pdwEffect, (AxDragDropEffects)0, clientPoint);

                CurrentDragTarget?.Host.DoHost_DragDrop(e);

                pdwEffect = (int)e.Effect;
            }
            catch (Exception) { pdwEffect = 0; }

            return (uint)HResult.Ok;
        }

        /// <summary>
        /// Without a focused control, keys go to the base handling. On key-down, the focused host
        /// sees the key first and CommandKeyPressed is raised only if it left the key unhandled.
        /// The base handler runs only if the key is still unhandled afterward.
        /// </summary>
        protected override void OnKey(ref KeyPacket packet)
        {
            var con = FocusedControl as IDxControl;
            if (con == null)
            {
                base.OnKey(ref packet);
                return;
            }


            var e = packet.ToKeyEventArgs(true);
            Message m = new Message();
            if (packet.IsKeyDown)
            {
                con.Host?.DoHost_CommandKeyPressed(e, null);
                if (!e.Handled)
                {
                    OnCommandKeyPressed(e);
                }
                else
                {
                    // When the key was handled, one pending character message of each kind is
                    // removed (the last argument 1 is PM_REMOVE), so the same keystroke does not
                    // also arrive as typed text. IME composition start is removed too when the IME
                    // preprocessed the key.
                    User32Methods.PeekMessage(ref m, Handle, (uint)WindowsMessage.WM_CHAR, (uint)WindowsMessage.WM_CHAR, 1);
                    User32Methods.PeekMessage(ref m, Handle, (uint)WindowsMessage.WM_SYSCHAR, (uint)WindowsMessage.WM_SYSCHAR, 1);
                    User32Methods.PeekMessage(ref m, Handle, (uint)WindowsMessage.WM_IME_CHAR, (uint)WindowsMessage.WM_IME_CHAR, 1);
                    if (packet.ImePreProcessKey.HasValue)
                    {
                        User32Methods.PeekMessage(ref m, Handle, (uint)WindowsMessage.WM_IME_STARTCOMPOSITION, (uint)WindowsMessage.WM_IME_STARTCOMPOSITION, 1);
                    }
                }
            }
            else
            {
                con.Host?.DoHost_KeyUp(e);
            }

            if (!e.Handled)
                base.OnKey(ref packet);
        }

        /// <summary>
        /// The packet may not yield text-input args. In that case, or when the host leaves the
        /// input unhandled, the base handler gets the message.
        /// </summary>
        protected override void OnKeyChar(ref KeyCharPacket packet)
        {
            var con = FocusedControl as IDxControl;
            if (con == null)
            {
                base.OnKeyChar(ref packet);
                return;
            }
            var e = packet.ToAxTextInputEventArgs();
            if (e != null)
            {
                con.Host?.DoHost_TextInput(e, null);
            }

            if (e == null || !e.Handled)
            {
                base.OnKeyChar(ref packet);
            }
        }

        public DxSubControl CapturedControl { get; private set; }
        public IDxFocusable FocusedControl { get; private set; }

        /// <summary>
        /// Win32 capture is taken first, then the sub control is recorded, so all later mouse
        /// routing goes to it.
        /// </summary>
        public void SetCapture(DxSubControl con)
        {
            this.SetCapture();
            CapturedControl = con;
        }

        /// <summary>
        /// The captured host is told before the reference is dropped and Win32 capture is released.
        /// </summary>
        public override void ReleaseCapture()
        {
            CapturedControl?.Host.DoHost_ReleaseCapture();
            CapturedControl = null;
            base.ReleaseCapture();
        }

        /// <summary>
        /// Does nothing when the owning window disallows focus. Otherwise Win32 focus is taken
        /// every time. The current focus can refuse to give it up by returning false from
        /// DoLostFocus, and then it stays. Focusing the root itself, or null, does not call
        /// DoGotFocus.
        /// </summary>
        public void SetFocus(IDxFocusable con)
        {
            if (!Window.AllowFocus)
                return;
            this.SetFocus();
            if (FocusedControl != con)
            {
                if (FocusedControl == null || FocusedControl.DoLostFocus())
                {
                    FocusedControl = con;
                    if (FocusedControl != null && FocusedControl != this)
                    {
                        FocusedControl.DoGotFocus();
                    }
                }
            }
        }

        public void DoGotFocus()
        {
        }

        /// <summary>
        /// The root always agrees to give up focus.
        /// </summary>
        public bool DoLostFocus()
        {
            return true;
        }

        /// <summary>
        /// Focusing the control through IDxControl makes the root itself the focused control.
        /// </summary>
        void IDxControl.SetFocus()
        {
            this.SetFocus(this);
        }
    }
}
