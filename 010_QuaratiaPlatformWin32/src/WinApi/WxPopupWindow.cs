/*
 * Shows PopupContainerInfo content in a borderless WS_POPUP form and closes it when the mouse acts
 * outside it. Create builds the form, choosing the draggable subclass when a DragControl is given,
 * and ShowPopup displays it. Outer clicks are detected in two ways: global hooks raise MouseDown,
 * and when CaptureMouseEvents is set, an observer is attached to every open WxWindow's content.
 * ClosePopup detaches the observers, removes the content and disposes the form. When an explicit
 * owner is given, the popup keeps its offset from that owner as the owner moves.
 */
using System.Windows.Forms;
using Quaratia.Event;
using Quaratia.Linq;
using Quaratia.MathLib;
using Quaratia.Platform.Controls;
using Quaratia.Platform.Drawing;
using Quaratia.Platform.WindowlessControls;
using Quaratia.Platform.Win32.WinApi;
using Win32 = Quaratia.Win32Wrapper;
using W32 = Quaratia.Platform.Win32.WinApi;
using Quaratia.Win32Wrapper.User32;
using Quaratia.Win32Wrapper.Windows;
using AD = Quaratia.Platform.Win32.Direct2d;
using AP = Quaratia.Platform;
using Quaratia.Platform.Win32.Direct2d;
using Quaratia.MathLib.Collections;
using System.Collections.Generic;
using Quaratia.Win32Wrapper;
using System;

namespace Quaratia.Platform.Win32.WinApi;

public class WxPopupWindow : WxWindow, IPopupWindow {
    public class MouseMoveObserver : HwndObserverBase {
        private WxPopupWindow _PopupWin;

        public MouseMoveObserver(WxPopupWindow win) {
            _PopupWin = win;
        }

        /// <summary>
        /// Returns true only when the matching close flag (wheel or click) is on and the point lies
        /// outside the popup rectangle, its sub windows, the target control and the content's dead
        /// zones.
        /// </summary>
        private bool IsInCloseZone(Point screenPoint, bool forWheel = false) {
            if (forWheel ? _PopupWin.CloseOnOuterMouseWheel : _PopupWin.CloseOnOuterMouseClick) {
                var rect = new Rect(_PopupWin.Left, _PopupWin.Top, _PopupWin.Width, _PopupWin.Height);
                var point = screenPoint;

                if (!rect.Contains(point) && !_PopupWin.ClickOnSubWindow(point) && !_PopupWin.ContainerInfo.IsInTargetControl(point, false) && !_PopupWin.IsInDeadZoneRects(point)) {
                    return true;
                }
            }

            return false;
        }

        public override bool OnMouseMove(EventedWindowCore window, ref MousePacket packet) {
            var screenPoint = GetScreenPoint(window, packet.Point);
            // The move is swallowed only when it falls in the close zone and the container info
            // accepts capture at that point; otherwise normal routing continues.
            if (IsInCloseZone(screenPoint) && _PopupWin.ContainerInfo.CaptureMouseEventsAtPoint(screenPoint, false)) {
                return true;
            } else {
                return base.OnMouseMove(window, ref packet);
            }
        }

        public override bool OnMouseButton(EventedWindowCore window, ref MouseButtonPacket packet) {
            // Only button-down packets can close the popup; button-up packets always pass to the
            // base.
            if (packet.IsButtonDown) {
                var screenPoint = GetScreenPoint(window, packet.Point);
                if (IsInCloseZone(screenPoint)) {
                    // Focus is moved to the popup before closing when the popup accepts focus.
                    if (_PopupWin.AllowFocus) {
                        _PopupWin.Focus();
                    }
                    _PopupWin.ClosePopup();
                    packet.Result = MouseButtonResult.MarkedHandled;
                    // The packet is marked handled, and the return value comes from the container
                    // info's capture decision.
                    return _PopupWin.ContainerInfo.CaptureMouseEventsAtPoint(screenPoint);
                }
            }

            return base.OnMouseButton(window, ref packet);
        }

        public override bool OnMouseWheel(EventedWindowCore window, ref MouseWheelPacket packet) {
            // The wheel packet's point is converted as is, without the client-to-screen step used
            // by the move and button handlers.
            var screenPoint = DxHelpers.ToAxPoint(packet.Point);
            if (IsInCloseZone(screenPoint, true)) {
                if (_PopupWin.AllowFocus) {
                    _PopupWin.Focus();
                }
                _PopupWin.ClosePopup();
                return _PopupWin.ContainerInfo.CaptureMouseEventsAtPoint(screenPoint);
            } else {
                return base.OnMouseWheel(window, ref packet);
            }
        }

        /// <summary>
        /// The point is wrapped in a rectangle so that the rectangle overload of ClientToScreen can
        /// translate it; only the translated Left and Top are read back.
        /// </summary>
        private static Point GetScreenPoint(EventedWindowCore window, Quaratia.Win32Wrapper.Drawing.Point p) {
            var rect = new Quaratia.Win32Wrapper.Drawing.Rectangle(p.X, p.Y, p.X, p.Y);
            var screenRect = window.ClientToScreen(ref rect);
            return new Point(screenRect.Left, screenRect.Top);
        }
    }

    /// <summary>
    /// Makes sure hooks are bound at most once across repeated ShowPopup calls, and unbound in
    /// Dispose only if they were bound.
    /// </summary>
    private bool _HooksBound = false;
    private WxWindow _ExplicitOwner = null;
    private MouseMoveObserver _MyObserver;

    /// <summary>
    /// Holds the offset of the popup from its owner in order to replicate the offset when the owner moves.
    /// </summary>
    private Point _ExplicitOwnerOffset;

    protected override void OnPaintBackground(PaintEventArgs e) {
        // A null ContainerInfo compares as not equal to false, so the background is also skipped
        // before Create assigns the info.
        if (ContainerInfo?.TransparentBackground == false) {
            base.OnPaintBackground(e);
        }
    }

    public WindowlessControlHost WindowlessControlHost { get { return Host; } }
    public PopupContainerInfo ContainerInfo { get; private set; }
    /// <summary>
    /// With no ContainerInfo the shadow is forced on; otherwise it is on unless HideShadow is set.
    /// </summary>
    public override bool ForceWindowShadow { get { return !ContainerInfo?.HideShadow ?? true; } }

    protected readonly Hooks _Hooks = new Hooks();
    private readonly List<WindowlessControl> _Windows = new List<WindowlessControl>();
    /// <summary>
    /// Screen rectangle of an open window's content area, recorded in ShowPopup. Hook clicks inside
    /// it do not close the popup.
    /// </summary>
    private Rect _ContentRect = Rect.EMPTY;

    protected WxPopupWindow(bool canFocus, double? opacity = null)
        : base() {
        AllowFocus = canFocus;

        // Opacity is left at the form default unless a value is supplied.
        if (opacity != null)
            Opacity = opacity.Value;
    }

    protected override void Dispose(bool disposing) {
        // Also reached from the finalizer, where disposing is false.
        GC.SuppressFinalize(this);
        // Event handlers and global hooks are released only on an explicit dispose; the finalizer
        // path goes straight to the base.
        if (disposing) {
            _Hooks.MouseDown -= Hooks_MouseDown;
            if (_HooksBound)
                _Hooks.UnbindHooks();
            if (_ExplicitOwner != null)
                _ExplicitOwner.Move -= ExplicitOwner_Move;
        }
        base.Dispose(disposing);
    }

    ~WxPopupWindow() {
        Dispose(false);
    }

    /// <summary>
    /// Window class registered with vertical and horizontal redraw styles.
    /// </summary>
    public static WindowFactory FACTORY { get; } = WindowFactory.Create(@"PopupWindow", WindowClassStyles.VerticalRedraw | WindowClassStyles.HorizontalRedraw, null, null, IntPtr.Zero, null, null);

    public static WxPopupWindow Create(PopupContainerInfo info, Point locationOnScreen) {

        var explicitOwner = (WxWindow)info.Owner;
        // The owner is resolved in order: the explicit owner, then the window at the root of the
        // target control's host, then the current modal window when that is a WxWindow.
        var owner = explicitOwner ?? ((DxHost)info.TargetControl?.Host)?.Control?.Root?.Window ?? AxPlatform.CurrentModalWindow as WxWindow;
        // The draggable variant always allows focus and is not given info.AllowsFocus or
        // info.Opacity; only the plain popup receives those.
        var win = info.DragControl != null ?
            new WxDraggablePopupWindow() {
                DragControl = info.DragControl,
                DragCursor = info.DragCursor,
                ShowInTaskbar = info.ShowInTaskbar
            } :
            new WxPopupWindow(info.AllowsFocus, info.Opacity)
            {
                FormBorderStyle = System.Windows.Forms.FormBorderStyle.None,
                ShowInTaskbar = info.ShowInTaskbar
            };
        win.Owner = owner;
        // Starts at locationOnScreen whether or not there is an owner.
        win.Location = W32PlatformConverter.ToW32Point(locationOnScreen);
        // ContainerInfo is assigned before sizing and Init, because other members such as
        // ShowWithoutActivation and the close properties read it without a null check.
        win.ContainerInfo = info;

        // The logical display size is scaled to device size. For example, 200×100 at a
        // ContentScale of 1.5 gives 300×150.
        var containerSize = info.DisplaySize * win.ContentScale;
        win.Size = W32PlatformConverter.ToW32Size(containerSize);
        win.Init(info.TransparentBackground, containerSize);
        // ExplicitOwner is set after Location, so the owner offset is not recorded here; ShowPopup
        // records it later through SetExplicitOwnerOffset.
        win.ExplicitOwner = explicitOwner;

        if (info.TransparentBackground) {
            win.Content.BackColor = AxColor.Transparent;
        }
        // The click-to-close handler is attached only here in Create, so popups built another way
        // never react to hook clicks.
        win._Hooks.MouseDown += win.Hooks_MouseDown;

        return win;
    }

    /// <summary>
    /// Proxy to base.Owner in order to incorporate the owner's moving events.
    /// </summary>
    private WxWindow ExplicitOwner {
        get { return _ExplicitOwner; }
        // The Move handler is detached from the previous owner before the new one is attached, so
        // at most one owner drives this popup.
        set {
            if (_ExplicitOwner != null)
                _ExplicitOwner.Move -= ExplicitOwner_Move;
            _ExplicitOwner = value;
            if (_ExplicitOwner != null)
                _ExplicitOwner.Move += ExplicitOwner_Move;
        }
    }

    private void ExplicitOwner_Move(object sender, EventArgs e) {
        // For example, with an offset of (20,30), moving the owner to (150,100) places the popup
        // at (170,130). The resulting OnMove recomputes the same offset.
        Location = W32PlatformConverter.ToW32Point(ExplicitOwner.Location.ToAxPoint() + _ExplicitOwnerOffset);
    }

    protected override CreateParams CreateParams {
        get {
            var cp = base.CreateParams;
            // The whole style is replaced, not combined with the base style, so every other style
            // bit from the base is dropped.
            cp.Style = unchecked((int)0x80000000); // WS_POPUP
            return cp;
        }
    }

    protected override bool ShowWithoutActivation {
        get {
            // Reads ContainerInfo without a null check, so Create must have assigned it before the
            // form is shown.
            return !ContainerInfo.AllowsFocus;
        }
    }

    public void AddWindow(WindowlessControl window) {
        _Windows.Add(window);
        // Sub windows count as part of the popup in the outer-click tests until their host becomes
        // null.
        window.HostBound += SubWindow_HostBound;
    }

    private void SubWindow_HostBound(object sender, EventArgs e) {
        var win = (WindowlessControl)sender;
        // A host change to null takes the control out of the list and detaches the handler, so the
        // list does not keep detached controls.
        if (win.Host == null) {
            _Windows.Remove(win);
            win.HostBound -= SubWindow_HostBound;
        }
    }

    public void DragPopup() {
    }

    /// <summary>
    /// Specifies whether the popup should be closed once an outer mouse click event is detected.
    /// </summary>
    public bool CloseOnOuterMouseClick {
        get {
            return ContainerInfo.CloseOnOuterMouseClick;
        }
        set {
            ContainerInfo.CloseOnOuterMouseClick = value;
        }
    }

    /// <summary>
    /// Specifies whether the popup should be closed once an outer mouse wheel event is detected.
    /// </summary>
    public bool CloseOnOuterMouseWheel {
        get {
            return ContainerInfo.CloseOnOuterMouseWheel;
        }
        set {
            ContainerInfo.CloseOnOuterMouseWheel = value;
        }
    }

    private void Hooks_MouseDown(object sender, CancelableMouseEventArgs e) {
        if (CloseOnOuterMouseClick) {
            var point = e.MouseArgs.Location.ToAxPoint();
            var rect = new Rect(Left, Top, Width, Height);

            // Unlike the observer path, this check does not consult the target control or the dead
            // zones; it only excludes the recorded content area, the popup rectangle and the sub
            // windows.
            if (!_ContentRect.Contains(point) && !rect.Contains(point) && !ClickOnSubWindow(point)) {
                if (AllowFocus)
                    Focus();
                ClosePopup();
            }
        }
    }

    private bool ClickOnSubWindow(Point point) {
        return _Windows.Contains(point, false);
    }

    private bool IsInDeadZoneRects(Point point) {
        // Returns false when there is no PopupContent.
        return ContainerInfo.PopupContent != null && ContainerInfo.PopupContent.DeadZone().Contains(point, false);
    }

    public void ClosePopup() {
        // Mirrors ShowPopup by removing the shared observer from each open WxWindow other than
        // this popup.
        foreach (var control in Application.OpenForms) {
            if (control is WxWindow win && win != this) {
                if (ContainerInfo.CaptureMouseEvents)
                    win.Content.RemoveObserver(_MyObserver);
            }
        }

        // The IsDisposed guard makes repeated calls harmless: the content is removed and the form
        // disposed only once.
        if (!IsDisposed) {
            // The content is removed from the host, and DisposeContentOnClose decides whether it
            // is also disposed.
            WindowlessControlHost.RemoveControl(ContainerInfo.PopupContent, ContainerInfo.DisposeContentOnClose);
            base.Dispose();

            // Listeners are notified that visibility changed, since closing is done through
            // disposal.
            OnVisibleChanged(new EventArgs());
        }
    }

    public void ShowPopup() {
        if (ContainerInfo.CaptureMouseEvents) {
            // A single observer is created lazily and reused across shows, so ClosePopup can
            // remove the same instance.
            if (_MyObserver == null)
                _MyObserver = new MouseMoveObserver(this);
            foreach (var control in Application.OpenForms) {
                if (control is WxWindow win)
                {
                    win.Content.AddObserver(_MyObserver);
                    var p = win.Content.ClientToScreen(win.Content.Rect.Location);
                    // This is overwritten on every iteration, so it ends up holding the content
                    // rectangle of the last WxWindow enumerated.
                    _ContentRect = new Rect(p, win.Content.Rect.Size);
                }
            }
        }

        // Show runs inside the IME trap scope only when focus is allowed; a null resource makes
        // the using statement a plain call.
        using (AllowFocus ? TrapContentImeOpenStatus() : null)
            Show();

        if (!_HooksBound) {
            _Hooks.BindHooks();
            _HooksBound = true;
        }

        // The offset is recorded after Show, once the popup's final location is known.
        SetExplicitOwnerOffset();
    }

    protected override void OnShown(EventArgs e) {
        // Focus goes to the first hosted control only when focus is allowed and nothing in the
        // host has focus yet.
        if (ContainerInfo.AllowsFocus && Host.FocusedControl == null) {
            Host.Controls.FirstOrDefault()?.Focus();
        }
        base.OnShown(e);
    }

    public Point AxLocation {
        // Reads and writes go through Rect, so moving keeps the current size.
        get { return Rect.Location; }
        set {
            var rect = Rect;
            rect.Location = value;
            Rect = rect;
        }
    }

    protected override void OnMove(EventArgs e) {
        base.OnMove(e);
        // The offset is refreshed on every move, including drags, so a later owner move keeps the
        // popup's most recent relative position.
        SetExplicitOwnerOffset();
    }

    private void SetExplicitOwnerOffset() {
        if (ExplicitOwner != null) {
            // For example, the popup at (170,130) and the owner at (150,100) give an offset of
            // (20,30).
            var xOffset = Location.X - ExplicitOwner.Location.X;
            var yOffset = Location.Y - ExplicitOwner.Location.Y;
            _ExplicitOwnerOffset = new Point(xOffset, yOffset);
        }
    }

    /// <summary>
    /// Popups do nothing with the dialog size stack, for both push and pop.
    /// </summary>
    public override void PushDialogSize(Size size, bool setFixedSize) { }

    public override void PopDialogSize() { }

    protected override void WndProc(ref Message m) {
        switch (m.Msg) {
            case 0x0006:
                // When focus is not allowed and the window is being activated (WA_ACTIVE),
                // activation is handed to the window in LParam, if any, and the message is not
                // passed to the base.
                if (!AllowFocus)
                    if (m.WParam.ToInt64() == 1/* WA_ACTIVE */) {
                        if (m.LParam != IntPtr.Zero)
                            User32Methods.SetActiveWindow(m.LParam);
                        m.Result = IntPtr.Zero;
                        return;
                    }
                break;

            case 0x0021:
                if (!AllowFocus) {
                    // Clicking a non-focusable popup does not activate it.
                    m.Result = new IntPtr(3/* MA_NOACTIVATE */);
                    return;
                }
                break;

            case 0x0018://WM_SHOWWINDOW
                // The message is swallowed when LParam is 1, so the base form never processes that
                // case.
                if (m.LParam.ToInt64() == 1)
                {
                    m.Result = IntPtr.Zero;
                    return;
                }
                break;
        }

        base.WndProc(ref m);
    }
}

/// <summary>
/// Moves the popup with the mouse: a mouse-down on DragControl starts a drag, and the global move
/// and up hooks follow and end it.
/// </summary>
public class WxDraggablePopupWindow : WxPopupWindow {
    private WindowlessControl _DragControl;
    public AxCursor DragCursor;

    /// <summary>
    /// Moves of 1 unit or less from the last applied position are ignored.
    /// </summary>
    private const double DRAG_THRESHOLD = 1d;
    private bool _Dragging;
    private Point _PreviousDragLocation;
    /// <summary>
    /// Offset from the popup's top-left corner to the cursor at mouse-down, so the popup keeps the
    /// same grip point while dragged.
    /// </summary>
    private Point _DragAnchor;

    protected internal WxDraggablePopupWindow()
        : base(true) {
        _Hooks.MouseMove += Hooks_MouseMove;
        _Hooks.MouseUp += Hooks_MouseUp;
    }

    public WindowlessControl DragControl {
        get { return _DragControl; }
        // The handler is detached from the previous control before the new one is attached.
        set {
            if (_DragControl != null) {
                _DragControl.MouseDown -= DragControl_MouseDown;
            }
            _DragControl = value;
            _DragControl.MouseDown += DragControl_MouseDown;
        }
    }

    private bool UpdateCursor {
        get {
            return DragCursor != null;
        }
    }

    private void Hooks_MouseUp(object sender, CancelableMouseEventArgs e) {
        // Any mouse-up anywhere ends the drag, because it arrives through the global hook rather
        // than from DragControl.
        _Dragging = false;
        if (UpdateCursor)
            AxPlatform.Services.SetCursor(AxCursor.Default);
    }

    private void Hooks_MouseMove(object sender, CancelableMouseEventArgs e) {
        if (_Dragging) {
            // Uses the current screen cursor position instead of the event arguments.
            var point = Control.MousePosition.ToAxPoint();
            if (point.DistanceTo(_PreviousDragLocation) > DRAG_THRESHOLD) {
                if (UpdateCursor)
                    AxPlatform.Services.SetCursor(DragCursor);
                // Once the popup has actually been dragged, MaintainLocationOnResize is turned
                // off.
                ContainerInfo.MaintainLocationOnResize = false;
                // The reference point advances only when a move is applied, so the threshold is
                // measured from the last applied position.
                _PreviousDragLocation = point;
                point -= _DragAnchor;
                // For example, an anchor of (100,50) and a cursor at (520,310) put the popup at
                // (420,260).
                AxLocation = point;
            }
        }
    }

    private void DragControl_MouseDown(object sender, MouseEventArgs e) {
        _Dragging = true;
        if (UpdateCursor)
            AxPlatform.Services.SetCursor(DragCursor);
        _PreviousDragLocation = Control.MousePosition.ToAxPoint();
        // For example, a mouse-down at (500,300) on a popup at (400,250) gives an anchor of
        // (100,50).
        _DragAnchor = _PreviousDragLocation - AxLocation;
    }

    protected override void Dispose(bool disposing) {
        if (disposing) {
            if (_DragControl != null) {
                _DragControl.MouseDown -= DragControl_MouseDown;
            }
            _Hooks.MouseMove -= Hooks_MouseMove;
            _Hooks.MouseUp -= Hooks_MouseUp;
        }
        base.Dispose(disposing);
    }
}
