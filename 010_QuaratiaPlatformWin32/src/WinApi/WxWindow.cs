/*
 * An abstract WinForms Form is the native host for Direct2D windowless content and adds Win32
 * behaviour the Form lacks. The constructor creates the native handle and reads its DPI. Init must
 * then be called to build Content and the DxHost that later sizing, theming and DPI code relies
 * on. WndProc handles per-monitor DPI messages itself: it scales the hosted controls, rebuilds
 * GDI-scaled fonts and applies the rectangle Windows suggests. The window also keeps a per-size
 * title font cache, a single owner-drawn tooltip, and cancellable close notification. It exposes
 * its placement, rectangle and events through IWindow.
 */
using Quaratia.Event;
using Quaratia.Linq;
using Quaratia.Platform.Component.Menus;
using Quaratia.Platform.Drawing;
using static Quaratia.Platform.Theme;
using Quaratia.Platform.WindowlessControls;
using Quaratia.Platform.Win32.Direct2d;
using Quaratia.Win32Wrapper;
using Quaratia.Win32Wrapper.DwmApi;
using Quaratia.Win32Wrapper.Imm32;
using Quaratia.Win32Wrapper.Windows;
using Quaratia.Win32Wrapper.User32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices;
using Quaratia.Utils;
using Quaratia.Win32Wrapper.Gdi32;
using Point = Quaratia.Platform.Drawing.Point;
using Size = Quaratia.Platform.Drawing.Size;
using MenuItem = Quaratia.Platform.Component.Menus.MenuItem;

namespace Quaratia.Platform.Win32.WinApi
{
    public abstract class WxWindow : Form, IWindow, IWindowlessHostingProvider
    {
        private static readonly PrivateFontCollection _TitleFontCollection = new PrivateFontCollection();

        private static string _TitleFontFile { get { return Path.Combine(AxPlatform.Services.ApplicationFiles.ApplicationFonts, "Inter-Regular.ttf"); } }
        private static readonly Dictionary<float, System.Drawing.Font> _TitleFonts = new Dictionary<float, System.Drawing.Font>();

        /// <summary>
        /// A font is cached per exact em size and reused on later calls; for example, 10.6 and
        /// 10.625 produce two separate entries.
        /// </summary>
        public static System.Drawing.Font GetTitleFont(float emSize)
        {
            var found = _TitleFonts.TryGetValue(emSize, out var font);
            if (found) return font;
            // The private collection is loaded from the title font file on first use, so
            // Families[0] holds its family.
            if (_TitleFontCollection.Families.Length == 0) _TitleFontCollection.AddFontFile(_TitleFontFile);
            var newFont = new System.Drawing.Font(_TitleFontCollection.Families[0], emSize);
            _TitleFonts[emSize] = newFont;
            return newFont;
        }

        /// <summary>
        /// When set before the handle is created, these flags are ORed into the window's extended
        /// style by CreateParams.
        /// </summary>
        public WindowExStyles? ExStyles;

        public virtual Quaratia.Platform.Drawing.Rect EditorRect
        {
            get { return Quaratia.Platform.Drawing.Rect.EMPTY; }
        }

        public WxMenuDecorator MenuDecorator { get; private set; }

        #region Constants

        public const float USER_DEFAULT_SCREEN_DPI = 96f;

        #endregion

        /// <summary>
        /// Subclasses can override this; when true, the window gets either a class drop shadow or a
        /// DWM frame, depending on IsAeroEnabled.
        /// </summary>
        public virtual bool ForceWindowShadow => W32PlatformInformation.IS_WINDOWS7;
        public DxHost Host { get; set; }
        public int CurrentDpi { get; private set; }

        protected bool Initializing;

        public object NativeObject
        {
            get { return this; }
        }

        /// <summary>
        /// Current DPI relative to 96; for example, a window at 144 DPI gives 1.5.
        /// </summary>
        public double ContentScale => CurrentDpi / USER_DEFAULT_SCREEN_DPI;

        /// <summary>
        /// Returns the curent GDI scale relative to 96 DPI and considering system-wide GDI scale (if any).
        /// If at any point we switch even the whole Win32 app to DPI-awareness or per-monitor DPI awareness this method should be changed
        /// because all WinForms controls are GDI controls only so this method only considers GDI controls scale and not the
        /// whole app (while not necessary checking others, for example exist the possibility to compiled as ProMode-Aware and
        /// at the same time override this to Unaware or System-Aware inside the application manifest to mix different modes and
        /// that current code may not handle that, may invalidate the potentially right scaling and break it).
        /// </summary>
        public float GdiScale { get; private set; }

        private const float TITLE_AND_MENU_FONT_SIZE = 8.5f;

        private static readonly Version OSVersionWin10_1607 = new Version(10, 0, 14393);
        private static readonly Version OSVersion = Environment.OSVersion.Version;

        public bool IsAeroEnabled { get; set; }

        public bool AllowFocus { get; set; } = true;

        private bool _SettingSize;

        #region ToolTip methods

        public ToolTip CurrentToolTip;
        #endregion

        #region Color

        public uint Color { get; set; } = Gdi32Helpers.Bgr32(100, 0, 100);

        #endregion

        #region Ctor, Dtor, Init, package methods

        protected WxWindow(WindowExStyles? exStyles = null)
            : base()
        {
            // The guard receives a setter for Initializing and its current value, bracketing the
            // construction steps below.
            using (Trapper.Guard(val => Initializing = val, Initializing))
            {
                // Reading Handle here forces the native window to be created, which runs
                // CreateParams, so ExStyles is assigned first for the constructor ex styles to apply.
                ExStyles = exStyles;
                // CurrentDpi must be read before any WM_DPICHANGED arrives, because that handler
                // divides by it to get the scale step.
                CurrentDpi = User32Helpers.GetDpi(Handle);
                GdiScale = GetGdiScale();
                MenuDecorator = new WxMenuDecorator(this);
                this.InitializeComponent();
            }
        }

        protected float ButtonFontSize = 7.5f;
        /// <summary>
        /// This divisor undoes the previous scaling. For example, 7.5 at scale 1 becomes 11.25 when
        /// GdiScale moves to 1.5, and 11.25 / 1.5 * 1 gives 7.5 again on return.
        /// </summary>
        private float _ButtonFontGdiScale = 1f;

        protected override void Dispose(bool disposing)
        {
            // The theme event holds this window; unsubscribing keeps a closed window from being
            // kept alive and repainted after disposal. From the finalizer (disposing false) none
            // of this is touched.
            if (disposing)
            {
                AxPlatform.Theme.ColorModeChanged -= Theme_ColorModeChanged;
                MenuDecorator?.Dispose(); MenuDecorator = null;
                Host?.Dispose(); Host = null;
                Content?.Dispose(); Content = null;
            }
            base.Dispose(disposing);
        }

        #region Windowless methods & properties
        private static bool GetIsAeroEnabled()
        {
            // Versions before 6 have no desktop composition, so the DWM call is not attempted
            // there.
            if (Environment.OSVersion.Version.Major < 6) return false;
            DwmApiMethods.DwmIsCompositionEnabled(out var enabled);
            return enabled;
        }


        protected override CreateParams CreateParams
        {
            get
            {
                // Composition state is refreshed whenever the handle parameters are built.
                // WM_NCPAINT later reads it to choose between this class shadow and a DWM-extended
                // frame.
                IsAeroEnabled = GetIsAeroEnabled();
                var createParams = base.CreateParams;

                if (ExStyles != null) createParams.ExStyle |= (int)ExStyles.Value;
                if (ForceWindowShadow && !IsAeroEnabled)
                {
                    createParams.ClassStyle |= (int)ClassStyles.DropShadow;
                }
                return createParams;
            }
        }

        /// <summary>
        /// Content is created before Host, and the sub-control is attached to both. An optional
        /// size sets its initial rectangle; otherwise OnSizeChanged sets it later.
        /// </summary>
        public virtual void Init(bool supportTransparency, Drawing.Size? size = null)
        {
            Content = DxDrawingControl.Create(this, supportTransparency, ContentRect);
            var host = Host = new DxHost();
            host.HostingProvider = this;
            host.RespondToMouseWheel = false;
            var subControl = new DxSubControl();
            subControl.Host = host;
            host.Control = subControl;

            this.Content.AddControl(subControl);
            if (size != null) subControl.Rect = (Point.EMPTY, size.Value);

            // Subscribed only after Content exists, so the handler can use Content without a null
            // check; Dispose removes the subscription.
            AxPlatform.Theme.ColorModeChanged += Theme_ColorModeChanged;

            SetGdiScaleDependentProperties();

        }

        private void Theme_ColorModeChanged(object sender, EventArgs e)
        {
            Content.BackColor = ColorProfile.PrimaryBackgroundColor;
            Content.Invalidate(true);
        }
        #endregion

        /// <summary>
        /// Uses the work area of the monitor nearest the window, which excludes taskbars, then
        /// centres the current desktop bounds inside it.
        /// </summary>
        public void Center()
        {
            var monitorInfo = new MonitorInfo();
            User32Helpers.GetMonitorInfo(User32Methods.MonitorFromWindow(Handle, MonitorFlag.Nearest), ref monitorInfo);
            var workRect = monitorInfo.WorkRect.ToAxRect();
            this.DesktopBounds = DrawingFunctions.Center(this.DesktopBounds.ToAxRect(), workRect).ToW32Rect();
        }

        #endregion

        #region Utils, helpers

        /// <summary>
        /// Rejects infinities from dividing by a zero DPI, and rejects zero or negative ratios.
        /// </summary>
        protected static bool ScaleIsInvalid(float scale) => float.IsInfinity(scale) || scale <= 0f;

        #region DPI

        protected virtual void OnDpiChanged(float scale)
        {
            // Each top-level child and its descendants get their rectangles multiplied by the DPI
            // step, for example 2 when moving from 96 to 192 DPI.
            Content?.Children.ForEach(child => ScaleControls(child, scale));
            MenuDecorator?.ScaleMainMenuStrip(scale);

            // override Form constraints
            this.MinimumSize = new System.Drawing.Size(0, 0);
            this.MaximumSize = new System.Drawing.Size(20000, 20000);
        }

        protected float GdiScaledTitleAndMenuFontSize { get; private set; }

        private void SetGdiScaleDependentProperties()
        {
            // Rounded to one decimal; for example, 8.5 * 1.25 = 10.625 gives 10.6, which is also
            // the cache key in GetTitleFont.
            GdiScaledTitleAndMenuFontSize = (float)Math.Round(TITLE_AND_MENU_FONT_SIZE * GdiScale, 1);
            // The scale applied last time is divided out first, so each GDI scale change starts
            // again from the unscaled size.
            ButtonFontSize = ButtonFontSize / _ButtonFontGdiScale * GdiScale;
            _ButtonFontGdiScale = GdiScale;

            // Font sizes are still recomputed when there is no menu strip; only the font
            // assignment is skipped.
            if (MainMenuStrip == null && ContextMenuStrip == null) return;
            var font = GetTitleFont(GdiScaledTitleAndMenuFontSize);
            if (MainMenuStrip != null)
            {
                MainMenuStrip.Font = font;
            }

            if (ContextMenuStrip != null)
            {
                ContextMenuStrip.Font = font;
            }
        }

        private float GetGdiScale()
        {
            if (OSVersion < OSVersionWin10_1607)
                return 1f; // per-monitor DPI is not available

            // Ratio of this window's DPI to the system DPI; for example, a window at 144 on a
            // 96-DPI system gives 1.5.
            var scale = (float)User32Helpers.GetDpi(Handle) / User32Methods.GetDpiForSystem();
            if (ScaleIsInvalid(scale))
                scale = 1f;
            return scale;
        }

        /// <summary>
        /// Dimensions are truncated toward zero, so 101 * 1.5 gives 151.
        /// </summary>
        private static System.Drawing.Size GetScaledSize(System.Drawing.Size oldSize, float scale) => new System.Drawing.Size(
            (int)(oldSize.Width * scale),
            (int)(oldSize.Height * scale));

        /// <summary>
        /// Depth-first walk: each control's rectangle is scaled and its renderers invalidated
        /// before its children are visited.
        /// </summary>
        private void ScaleControls(IDxControl con, double scale)
        {
            var rect = con.Rect;
            con.Rect = rect * scale;

            foreach (var renderer in con.Renderers)
            {
                renderer.Invalidate();
            }

            foreach (var child in con.Children)
            {
                ScaleControls(child, scale);
            }
        }
        #endregion

        #endregion

        #region Overrides

        #region Form

        protected override unsafe void WndProc(ref Message m)
        {
            float dpiScale;
            Win32Wrapper.RECT newArea;
            switch (m.Msg)
            {
                // wParam holds the new DPI and lParam points to a size this code scales in place.
                // For example, CurrentDpi 96 to 144 gives 1.5, so 800x600 becomes 1200x900.
                case (int)WM.GETDPISCALEDSIZE:
                    dpiScale = (float)m.WParam.ToInt32() / CurrentDpi;

                    SIZE* size = (SIZE*)m.LParam;

                    size->cx = (int)(size->cx * dpiScale);
                    size->cy = (int)(size->cy * dpiScale);

                    // handled
                    m.Result = new IntPtr(1);
                    return;

                case (int)WM.DPICHANGED:
                    // Only the low word is kept, which is the horizontal DPI.
                    var dpi = m.WParam.ToInt32() & 0xFFFF; // use LOWORD
                    var oldDpi = CurrentDpi;
                    // CurrentDpi is updated before scaling, so code called from OnDpiChanged
                    // already sees the new DPI; an equal value skips control scaling.
                    CurrentDpi = dpi;
                    if (dpi != oldDpi)
                    {
                        var scale = dpi / (float)oldDpi;
                        if (!ScaleIsInvalid(scale))
                        {
                            OnDpiChanged(scale);
                        }
                    }

                    // The GDI scale is read again on every DPI change, and font properties are
                    // rebuilt only when it actually changes.
                    var newGdiScale = GetGdiScale();
                    var oldGdiScale = GdiScale;
                    GdiScale = newGdiScale;
                    if (newGdiScale != oldGdiScale)
                    {
                        SetGdiScaleDependentProperties();
                    }

                    // lParam points to the rectangle Windows suggests for the new DPI. It is
                    // applied directly, and base processing is skipped by the return below.
                    newArea = Marshal.PtrToStructure<Win32Wrapper.RECT>(m.LParam);
                    User32Methods.SetWindowPos(Handle, IntPtr.Zero,
                        newArea.left, newArea.top, newArea.right - newArea.left, newArea.bottom - newArea.top,
                        WindowPositionFlags.NoZorder | WindowPositionFlags.NoActivate | WindowPositionFlags.NoOwnerZOrder);
                    return;
                case (int)WM.NCPAINT:
                    // With composition on, the frame is extended by one pixel per side so DWM
                    // draws a shadow. Without composition, the DropShadow class style from
                    // CreateParams is used instead. Base painting still runs after this.
                    if (ForceWindowShadow)
                    {
                        if (IsAeroEnabled)
                        {
                            dpi = 2;
                            DwmApiHelpers.DwmSetWindowAttribute(Handle, DwmWindowAttributeType.NCRenderingPolicy, ref dpi);
                            var margins = new Win32Wrapper.Drawing.Margins() { Bottom = 1, Left = 1, Right = 1, Top = 1 };
                            DwmApiMethods.DwmExtendFrameIntoClientArea(Handle, ref margins);
                        }
                    }

                    break;
                case (int)WM.CONTEXTMENU:
                    // don't!
                    return;
                // Icon requests are answered from TabIcon so a subclass can give a different icon
                // per request.
                case (int)WM.GETICON:
                    HandleGetIcon(ref m);
                    return;
            }

            base.WndProc(ref m);
        }

        #region Tab icon management

        protected virtual void HandleGetIcon(ref Message m)
        {
            // A positive wParam is answered with TabIcon's handle, or zero when there is none; a
            // zero wParam goes to default processing.
            if (m.WParam.ToInt64() > 0)
            {
                m.Result = TabIcon?.Handle ?? IntPtr.Zero;
            }
            else
            {
                DefWndProc(ref m);
            }
        }

        /// <summary>
        /// Only for use with windows that can be shown as tabs
        /// </summary>
        protected virtual Icon TabIcon{
            get { return Icon; }
        }
        #endregion

        #endregion

        #region Interface IWindow

        private readonly AxWeakEvent _BeforeClosed = new AxWeakEvent();
        protected virtual void OnBeforeClosed(EventArgs e)
        {
            _BeforeClosed?.Invoke(this, e);
        }

        public event EventHandler BeforeClosed
        {
            add { _BeforeClosed?.Add(value); }
            remove { _BeforeClosed?.Remove(value); }
        }

        /// <summary>
        /// BeforeClose handlers can veto closing by setting Handled on the arguments; see
        /// OnClosing.
        /// </summary>
        private readonly AxWeakEvent<AxCancelEventArgs> _BeforeClose = new AxWeakEvent<AxCancelEventArgs>();
        public event EventHandler<AxCancelEventArgs> BeforeClose
        {
            add { _BeforeClose.Add(value); }
            remove { _BeforeClose.Remove(value); }
        }

        private AxWeakEvent<AxKeyEventArgs> _CommandKeyPressed = new AxWeakEvent<AxKeyEventArgs>();
        public event EventHandler<AxKeyEventArgs> CommandKeyPressed
        {
            add { _CommandKeyPressed.Add(value); }
            remove { _CommandKeyPressed.Remove(value); }
        }

        private void OnCommandKeyPressed(AxKeyEventArgs e)
        {
            _CommandKeyPressed.Invoke(this, e);
        }

        public event EventHandler DisplayPropertiesChanged;

        public virtual Rect ContentRect
        {
            get { return ClientRectangle.ToAxRect(); }
        }

        public DxDrawingControl Content { get; protected set; }

        /// <summary>
        /// Reads the placement's show command. Normal, Maximized, Minimized and ShowMinimized are
        /// mapped; any other value throws ArgumentOutOfRangeException.
        /// </summary>
        public AxFormWindowState AxWindowState
        {
            get
            {
                var placement = new WindowPlacement();
                User32Methods.GetWindowPlacement(Handle, ref placement);
                switch (placement.ShowCmd)
                {
                    case ShowWindowCommands.Normal:
                        return AxFormWindowState.Normal;
                    case ShowWindowCommands.Maximized:
                        return AxFormWindowState.Maximized;
                    case ShowWindowCommands.Minimized: 
                        return AxFormWindowState.Minimized;
                    case ShowWindowCommands.ShowMinimized:
                        return AxFormWindowState.Minimized;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            set
            {
                ShowWindowCommands command;
                switch (value)
                {
                    case AxFormWindowState.Minimized:
                        command = ShowWindowCommands.Minimized;
                        break;
                    case AxFormWindowState.Normal:
                        command = ShowWindowCommands.Normal;
                        break;
                    case AxFormWindowState.Maximized:
                        command = ShowWindowCommands.Maximized;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                // No idea why we can't simply call ShowWindow(owner.Handle, ShowWindowCommands.Normal) here, but for some reason
                // that keeps messing up the window's sizing when changing this window's Visible state, so we resort to this
                // approach instead:

                var placement = new WindowPlacement();
                User32Methods.GetWindowPlacement(Handle, ref placement);
                // Leaving early when the state already matches avoids an unneeded
                // SetWindowPlacement; the placement read above keeps the stored restore bounds.
                if (placement.ShowCmd == command) return;

                placement.ShowCmd = command;
                User32Methods.SetWindowPlacement(Handle, ref placement);
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
        }

        /// <summary>
        /// Marks a programmatic resize in progress until the returned object is disposed.
        /// </summary>
        private IDisposable TrapSetSize()
        {
            _SettingSize = true;
            return new Trapper(() => { _SettingSize = false; });
        }

        public Rect Rect
        {
            get
            {
                return (Location.ToAxPoint(), Size.ToAxSize());
            }

            set
            {
                // Location is set before Size, both while _SettingSize is true.
                using (TrapSetSize())
                {
                    Location = value.Location.ToW32Point();
                    Size = value.Size.ToW32Size();
                }
            }
        }

        public Size MinSize
        {
            get { return MinimumSize.ToAxSize(); }
            set { this.MinimumSize = value.ToW32Size(); }
        }

        public Size MaxSize
        {
            get { return MaximumSize.ToAxSize(); }
            set { this.MaximumSize = value.ToW32Size(); }
        }

        /// <summary>
        /// Content always follows the content rectangle, but the host rectangle is updated only for
        /// a positive area. A 0x0 client area, as when minimised, keeps the last host size. Base
        /// runs last, so SizeChanged subscribers see the updated layout.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            var rect = ContentRect;
            Content?.SetPosition(rect.ToWinRect());

            if (Host != null && rect.Width > 0 && rect.Height > 0)
            {
                Host.Control.Rect = rect;
            }

            base.OnSizeChanged(e);
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // is the window supposed to close?
            var args = new AxCancelEventArgs(false);
            _BeforeClose.Invoke(this, args);
            e.Cancel = args.Handled;
            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            // IsClosed is set before the tooltip is removed and before base Closed handlers run.
            IsClosed = true;
            HideToolTip();
            base.OnClosed(e);
        }

        protected bool IsClosed { get; private set; }

        void IWindow.Invoke(Delegate del)
        {
            Invoke(del);
        }

        /// <summary>
        /// We only want one context menu at a time (act like a .Net menu)
        /// </summary>
        public void ShowContextMenu(MenuItem menu, Rect rect)
        {
            MenuDecorator.ShowContextMenu(menu, rect);
        }

        public virtual void ProcessCommandKey(AxKeyEventArgs e)
        {
            OnCommandKeyPressed(e);
        }

        protected override void OnGotFocus(EventArgs e)
        {
            Content?.SetFocus();
        }

        public void ShowtoolTip(Point screenLoc, string text)
        {
            // Only one tooltip exists at a time; a visible one is disposed before the new one is
            // made.
            if (CurrentToolTip != null) HideToolTip();

            CurrentToolTip = new ToolTip()
            {
                OwnerDraw = true,
                BackColor = System.Drawing.Color.FromArgb(ColorProfile.ToolTipBackgroundColor.ToArgb()),
                ForeColor = System.Drawing.Color.FromArgb(ColorProfile.ToolTipTextColor.ToArgb()),
            };
            CurrentToolTip.Draw += CurrentToolTip_Draw;
            // ToolTip.Show takes a point relative to this window, so the screen location is
            // converted first.
            var clientPoint = PointToClient(screenLoc.ToW32Point());
            CurrentToolTip.Show(text, this, clientPoint);
        }

        public void HideToolTip()
        {
            // Safe to call repeatedly; with no tooltip shown it does nothing.
            if (CurrentToolTip == null) return;
            CurrentToolTip.Hide(this);
            CurrentToolTip.Dispose();
            CurrentToolTip = null;
        }

        void CurrentToolTip_Draw(object sender, DrawToolTipEventArgs e)
        {
            e.DrawBackground();
            e.DrawText();
        }

        #endregion

        #region IDE

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WxWindow));
            this.SuspendLayout();
            // 
            // WxWindow
            // 
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "WxWindow";
            this.ResumeLayout(false);

        }
        #endregion

        #endregion

        #region IME

        public IDisposable TrapContentImeOpenStatus()
        {
            // Prevents pressing keyboard events (Keys.Alt, Keyboard.Alt + Shift, ...) may affect the parent window's
            // Input Method Editor (IME) open status.
            return IsActive || Content == null ? null : Imm32Helpers.TrapOpenedIme(Content.Handle);
        }

        #endregion

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // IsActive is set after base, so Activated handlers still see the previous value;
            // OnDeactivate follows the same order.
            IsActive = true;
        }

        protected override void OnDeactivate(EventArgs e)
        {
            base.OnDeactivate(e);
            IsActive = false;
        }
        protected bool IsActive;
        protected double _TrialDays;
        public virtual double TrialDays { get { return _TrialDays; } set { _TrialDays = value; } }
        public bool IsBeta { get; set; }

        /// <summary>
        /// These explicit IWindow events forward subscriptions straight to the Form's own events.
        /// </summary>
        event EventHandler IWindow.VisibleChanged { add { base.VisibleChanged += value; } remove { base.VisibleChanged -= value; } }

        event EventHandler IWindow.Closed { add { base.Closed += value; } remove { base.Closed -= value; } }

        event EventHandler IWindow.Activated { add { base.Activated += value; } remove { base.Activated -= value; } }

        event EventHandler IWindow.Deactivate { add { base.Deactivate += value; } remove { base.Deactivate -= value; } }

        event EventHandler IWindow.Load { add { base.Load += value; } remove { base.Load -= value; } }

        event EventHandler IWindow.SizeChanged { add { base.SizeChanged += value; } remove { base.SizeChanged -= value; } }

        void IWindow.BringToFront()
        {
            base.BringToFront();
        }
        void IWindow.Close()
        {
            base.Close();
        }
        #region Constants
        /// <summary>
        /// A 3x3 grid indexed [row][column], with rows top, middle and bottom and columns left,
        /// centre and right; the centre cell is Client.
        /// </summary>
        protected static readonly Win32Wrapper.User32.HitTestResult[][] HIT_TEST = new[]
        {
            new[]
            {
                Win32Wrapper.User32.HitTestResult.TopLeft, Win32Wrapper.User32.HitTestResult.Top, Win32Wrapper.User32.HitTestResult.TopRight
            },
            new[]
            {
                Win32Wrapper.User32.HitTestResult.Left, Win32Wrapper.User32.HitTestResult.Client, Win32Wrapper.User32.HitTestResult.Right
            },
            new[]
            {
                Win32Wrapper.User32.HitTestResult.BottomLeft, Win32Wrapper.User32.HitTestResult.Bottom, Win32Wrapper.User32.HitTestResult.BottomRight
            }
        };
        #endregion
        public abstract void PushDialogSize(Size size, bool setFixedSize = true);

        public abstract void PopDialogSize();
    }
}
