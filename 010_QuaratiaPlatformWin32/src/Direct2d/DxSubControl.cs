/*
 * Implements a nested Direct2D control that owns a host renderer plus any added paint-node
 * renderers, sits in a tree of sub-controls under a DxDrawingControl root, and handles scrolling
 * and scrollbars. Geometry, graphics, focus and capture requests climb the Parent chain to the
 * root and are offset by the control's absolute location. Scrolling happens in two steps: Scroll
 * accumulates an offset and shifts pending invalid rects, and later Update calls ApplyScroll.
 * ApplyScroll moves the existing pixels inside each renderer bitmap and invalidates only the
 * strips that were exposed. Scrollbar values and the host's scroll location are synced in both
 * directions, and a flag stops the round trip.
 */
using Quaratia.Extensions;
using Quaratia.Linq;
using Quaratia.MathLib;
using Quaratia.Platform.Drawing;
using Quaratia.Platform.RichTextServices;
using Quaratia.Utils;
using SharpDX.Mathematics.Interop;
using System;
using System.Collections.Generic;

namespace Quaratia.Platform.Win32.Direct2d
{
    public class DxSubControl : IDxControl, IDxFocusable, IDisposable
    {
        private IDxControl _Parent;
        private List<DxPaintNodeHost> _PaintNodeHosts = new List<DxPaintNodeHost>();

        DxScroller _HorizontalScroller;
        DxScroller _VerticalScroller;
        /// <summary>
        /// Set by ScrollBarMouseDown so that later move and up events go to the scroller that was
        /// pressed, even after the mouse leaves its rect.
        /// </summary>
        DxScroller _CapturedScroller;
        /// <summary>
        /// True while SetScrollerValues writes scroller values, so the ValueChanged handlers don't
        /// write them back into the host.
        /// </summary>
        bool _SettingScroll;

        public IEnumerable<DxRenderer> Renderers
        {
            // The main renderer comes first, then the paint node hosts; Union also drops
            // duplicates, so a host added twice is still only processed once per loop.
            get { return new DxRenderer[] { Renderer }.Union(_PaintNodeHosts); }
        }

        public AxColor BackColor
        {
            get;
            set;
        }

        public Point ScrollToApply
        {
            get;
            set;
        }

        public Point ScrollOffset
        {
            get;
            private set;
        }

        public DxHost Host
        {
            get { return Renderer.Host; }
            set
            {
                // Unsubscribing from the old host before swapping keeps exactly one
                // ScrollFullSizeChanged subscription, on the current host.
                if (Renderer.Host != null)
                {
                    Renderer.Host.ScrollFullSizeChanged -= Host_ScrollFullSizeChanged;
                }
                Renderer.Host = value;
                Renderer.Host.ScrollFullSizeChanged += Host_ScrollFullSizeChanged;
            }
        }

        public DxDrawingControl Root
        {
            get
            {
                // Walks up until a DxDrawingControl is found; every parent below the root is cast
                // to DxSubControl, so any other IDxControl in the chain fails here. A detached
                // subtree yields null.
                IDxControl parent = Parent;
                while (parent != null)
                {
                    if (parent is DxDrawingControl root)
                    {
                        return root;
                    }
                    parent = ((DxSubControl)parent).Parent;
                }
                return null;
            }
        }

        public void OnRootChanged()
        {
            // Once detached, the bitmaps are released; once attached, the renderers are sized
            // against the new root. Children are visited because their Root changes together with
            // this one.
            if (Root == null)
            {
                foreach (DxRenderer renderer in Renderers)
                {
                    renderer.CleanupBitmap();
                }
            }
            else
            {
                foreach (DxRenderer renderer in Renderers)
                {
                    renderer.UpdateSize();
                }
            }

            foreach (DxSubControl child in Children)
            {
                child.OnRootChanged();
            }
        }

        public IDxControl Parent
        {
            get { return _Parent; }
            set
            {
                // Every assignment, including the null set by RemoveControl, re-runs OnRootChanged
                // for the whole subtree.
                _Parent = value;
                OnRootChanged();
            }
        }

        public IReadOnlyList<DxSubControl> Children
        {
            get { return _Children; }
        }

        public DxHostRenderer Renderer { get; private set; }

        private bool _Visible = true;

        public bool Visible
        {
            get { return _Visible; }
            set
            {
                _Visible = value;
                Invalidate();
            }
        }

        private List<DxSubControl> _Children = new List<DxSubControl>();

        public DxSubControl()
        {
            Renderer = new DxHostRenderer(this);

            _VerticalScroller = new DxScroller(this);
            _HorizontalScroller = new DxScroller(this);
            Platform.Theme.Current.ColorModeChanged += Theme_ColorModeChanged;

            _VerticalScroller.ValueChanged += VerticalScroller_ValueChanged;
            _HorizontalScroller.ValueChanged += HorizontalScroller_ValueChanged;
        }

        private void Theme_ColorModeChanged(object sender, EventArgs e)
        {
            Invalidate();
        }

        public void Dispose()
        {
            Platform.Theme.Current.ColorModeChanged -= Theme_ColorModeChanged;
            Renderer.Dispose();
        }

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

        public Dx2DHwndContainer D2D
        {
            get { return Root?.D2D; }
        }

        public nint Handle
        {
            get { return Root?.Handle ?? nint.Zero; }
        }

        public IGraphics GetGraphics(LineHeightOptions lineHeight)
        {
            // Root must be set here. The negative translate lets callers draw in control-local
            // coordinates on the root's graphics.
            IGraphics gfx = Root.GetGraphics(lineHeight);
            gfx.TranslateTransform(-AbsoluteLocation);
            return gfx;
        }

        public Point ScreenToClient(Point p)
        {
            // Example: root client point (120, 80) with AbsoluteLocation (100, 50) gives (20, 30).
            // When there is no root, the result is the empty point minus the location.
            return (Root?.ScreenToClient(p) ?? Point.EMPTY) - AbsoluteLocation;
        }

        public Point ClientToScreen(Point p)
        {
            return (Root?.ClientToScreen(p + AbsoluteLocation)) ?? Point.EMPTY;
        }

        /// <summary>
        /// Tell the control to paint the nodes in the specified rect.
        /// </summary>
        /// <param name="invalidRect">Rect in absolute coordinates</param>
        public void Invalidate(Rect? invalidRect = null)
        {
            Renderer.Invalidate(invalidRect);
        }

        public bool AllowScrollbars { get; set; }

        /// <summary>
        /// Calculates the necessary update that should be done when scrolling.
        /// </summary>
        private void CalculateScroll(Point scrollToApply, out Rect? scrollRect, out Point? scrollOffset, out List<Rect> newInvalidRects)
        {
            // fullRect is the control's area in its own coordinates. Example: size 100x50 with
            // scroll (0, 10) gives a kept rect (0,0,100,40), an invalid strip (0,40,100,10) at the
            // bottom, and scrollOffset (0,-10).
            Rect fullRect = Rect.AtOrigin;

            newInvalidRects = new List<Rect>();

            scrollRect = null;
            scrollOffset = null;

            if (!scrollToApply.IsEmptyPoint)
            {
                var xOff = scrollToApply.X;
                var yOff = scrollToApply.Y;
                var newScrollRect = fullRect;
                newScrollRect.Width -= Math.Abs(xOff);
                newScrollRect.Height -= Math.Abs(yOff);

                if (xOff < 0)
                {
                    // For a negative offset, the kept area starts past the strip that opens at the
                    // left or top, and that strip is what gets repainted.
                    newScrollRect.X -= xOff;
                    newInvalidRects.Add(new Rect(Point.EMPTY, new Size(-xOff, fullRect.Height)));
                }
                if (xOff > 0)
                {
                    newInvalidRects.Add(new Rect(fullRect.Width - xOff, 0, xOff, fullRect.Height));
                }
                if (yOff < 0)
                {
                    newScrollRect.Y -= yOff;
                    newInvalidRects.Add(new Rect(Point.EMPTY, new Size(fullRect.Width, -yOff)));
                }
                if (yOff > 0)
                {
                    newInvalidRects.Add(new Rect(0, fullRect.Height - yOff, fullRect.Width, yOff));
                }

                scrollRect = newScrollRect;
                scrollOffset = new Point(-xOff, -yOff);
            }
        }

        /// <summary>
        /// Queues up a scroll; it will get applied when Update is called.
        /// </summary>
        public void Scroll(double dx, double dy, bool updateImmediately = true)
        {
            var offset = new Point(dx, dy);
            // ScrollOffset is the running total, while ScrollToApply only holds what has not yet
            // been moved in the bitmaps. Pending invalid rects are shifted now so they still cover
            // the same content after the move.
            ScrollOffset += offset;

            foreach (DxRenderer renderer in Renderers)
            {
                renderer.UpdateInvalidRectsForScroll(offset);
            }

            ScrollToApply += offset;
        }

        public void ApplyScroll()
        {
            var scrollToApply = ScrollToApply;
            if (scrollToApply.IsEmptyPoint)
            {
                return;
            }
            // With the example from CalculateScroll, the source is (0,0,100,40) minus (0,-10),
            // that is (0,10,100,40). It is copied to (0,0), so the content moves up by 10.
            CalculateScroll(scrollToApply, out var scrollRect, out var scrollOffset, out var newInvalidRects);

            foreach (var renderer in Renderers)
            {
                if (scrollRect != null)
                {
                    var safeScrollRect = scrollRect.Value;
                    if (!safeScrollRect.IsEmpty())
                    {
                        var topLeft = safeScrollRect.Location;
                        var sourceRect = scrollRect.Value - scrollOffset.Value;
                        if (sourceRect.Width > 0 && sourceRect.Height > 0)
                        {
                            // The pixels go through the root's separate scroll buffer because
                            // source and destination lie in the same bitmap and may overlap.
                            var scrollBmp = Root.GetScrollBuffer(sourceRect.Size);
                            scrollBmp.CopyFromBitmap(renderer.Bitmap, new RawPoint(0, 0), sourceRect.ToRawRectangle());
                            using (renderer.Context.TrapDraw())
                            {
                                // The clear leaves the exposed strips transparent until the newly
                                // invalidated rects are repainted.
                                renderer.Context.Clear(new RawColor4(0, 0, 0, 0));
                            }
                            renderer.Bitmap.CopyFromBitmap(scrollBmp, topLeft.ToRawPoint());
                        }
                        foreach (var invalidRect in newInvalidRects)
                        {
                            renderer.InvalidateScrollRect(invalidRect);
                        }
                    }
                    else
                    {
                        // An empty kept rect means the scroll is at least as large as the view, so
                        // nothing can be reused and the whole renderer is repainted.
                        renderer.InvalidateScrollRect();
                    }
                }
            }
            // Scrollbars are synced only after the bitmaps move. ScrollToApply is cleared last, so
            // a second ApplyScroll does nothing until Scroll is called again.
            SetScrollerValues();

            ScrollToApply = Point.EMPTY;
        }

        public bool ScrollBarMouseDown(Point mousePoint)
        {
            if (!AllowScrollbars) { return false; }

            // The horizontal scroller is tested first, so where both rects overlap, it wins.
            if (_HorizontalScroller.Enabled)
            {
                if (_HorizontalScroller.Rect.Contains(mousePoint))
                {
                    _HorizontalScroller.MouseDown(mousePoint);
                    _CapturedScroller = _HorizontalScroller;
                    return true;
                }
            }

            if (_VerticalScroller.Enabled)
            {
                if (_VerticalScroller.Rect.Contains(mousePoint))
                {
                    _VerticalScroller.MouseDown(mousePoint);
                    _CapturedScroller = _VerticalScroller;
                    return true;
                }
            }

            return false;
        }

        public void CheckHotZones(Point point)
        {
            if (_VerticalScroller.Enabled)
            {
                _VerticalScroller.CheckHotZone(point);
            }

            if (_HorizontalScroller.Enabled)
            {
                _HorizontalScroller.CheckHotZone(point);
            }
        }

        public void ScrollBarMouseMove(Point point)
        {
            _CapturedScroller?.MouseMove(point);
        }

        public void ScrollBarMouseUp()
        {
            // This expects a preceding ScrollBarMouseDown that returned true, because
            // _CapturedScroller is used without a null check.
            _CapturedScroller.MouseUp();
            _CapturedScroller = null;
        }

        private void VerticalScroller_ValueChanged(object sender, EventArgs e)
        {
            if (!_SettingScroll)
            {
                // Converts the scroller's fraction into a host position. Example: full height
                // 1000, view 400, value 0.5 gives y = 300. The horizontal position is kept.
                var ySize = (Host.ScrollFullSize.Height - Host.ScrollViewSize.Height) * _VerticalScroller.DoubleValue;
                var newScroll = new Point(Host.ScrollLocation.X, ySize);
                Host.ScrollLocation = newScroll;
            }
        }

        private void HorizontalScroller_ValueChanged(object sender, EventArgs e)
        {
            if (!_SettingScroll)
            {
                var xSize = (Host.ScrollFullSize.Width - Host.ScrollViewSize.Width) * _HorizontalScroller.DoubleValue;
                var newScroll = new Point(xSize, Host.ScrollLocation.Y);
                Host.ScrollLocation = newScroll;
            }
        }

        private void SetScrollerValues()
        {
            using (Trapper.Guard(val => _SettingScroll = val, false))
            {
                // The host location is scaled to match _HiddenSize, which is in scaled pixels.
                // Example: y 150 at scale 1.5 is 225, and 225 over a hidden height of 450 gives
                // 0.5. A hidden size of zero maps to 0 instead of dividing by it.
                var scaledScrollLocation = Host.ScrollLocation * ControlFunctions.Scale(this);
                _VerticalScroller.DoubleValue = _HiddenSize.Height.DeltaEquals(0) ? 0 : scaledScrollLocation.Y / _HiddenSize.Height;
                _HorizontalScroller.DoubleValue = _HiddenSize.Width.DeltaEquals(0) ? 0 : scaledScrollLocation.X / _HiddenSize.Width;
            }
        }

        /// <summary>
        /// Resizes the scroll bars based on the current host fullsize
        /// </summary>
        private void ResizeScrollbars()
        {
            // Both bars are placed in absolute coordinates, 9 scaled units thick and inset by a
            // scaled margin. Example at scale 1, rect 200x100 at (10,20): horizontal bar
            // (11,110,197,9) and vertical bar (200,21,9,97).
            var r = Rect.AtLocation(AbsoluteLocation);
            var margin = 1 * ControlFunctions.Scale(this);
            var adjSize = r.Size;
            var scrollThickness = 9 * ControlFunctions.Scale(this);
            _HorizontalScroller.Rect = new Rect(r.Left + margin, r.Bottom - scrollThickness - margin, adjSize.Width - 3 * margin, scrollThickness);
            _VerticalScroller.Rect = new Rect(r.Right - scrollThickness - margin, r.Top + margin, scrollThickness, adjSize.Height - 3 * margin);

            SetScrollerKnobProportions();

            // A bar is enabled only when the scaled content is larger than the control on its
            // axis.
            _VerticalScroller.Enabled = _HiddenSize.Height > 0;
            _HorizontalScroller.Enabled = _HiddenSize.Width > 0;
        }

        private void SetScrollerKnobProportions()
        {
            var scaledFullSize = Host.ScrollFullSize * ControlFunctions.Scale(this);
            var thisSize = Rect.Size;
            // Each knob is the visible share of the content, so a 400-pixel view of 1000 scaled
            // pixels gives 0.4.
            var result = thisSize / scaledFullSize;
            _HorizontalScroller.KnobProportion = result.Width;
            _VerticalScroller.KnobProportion = result.Height;
        }

        private Size _HiddenSize
        {
            get
            {
                // The result is negative when the content fits, which is why callers compare it
                // against zero.
                var fullSize = Host.ScrollFullSize * ControlFunctions.Scale(this);
                var controlSize = Rect.Size;
                var widthDiff = fullSize.Width - controlSize.Width;
                var heightDiff = fullSize.Height - controlSize.Height;
                return new Size(widthDiff, heightDiff);
            }
        }

        private void Host_ScrollFullSizeChanged(object sender, EventArgs e)
        {
            SetScrollerKnobProportions();

            _HorizontalScroller.Enabled = _HiddenSize.Width > 0;
            _VerticalScroller.Enabled = _HiddenSize.Height > 0;
        }

        public void ShowScrollBars()
        {
            ResizeScrollbars();

            _HorizontalScroller.Visible = true;
            _VerticalScroller.Visible = true;
        }

        public void HideScrollBars()
        {
            _HorizontalScroller.Visible = false;
            _VerticalScroller.Visible = false;
        }

        /// <summary>
        /// Traps the clip if a section of a parent control extends beyond the bounds of a control.
        /// </summary>
        private IDisposable TrapClipForScrollbarsIfNecessary(IGraphics gfx)
        {
            if (Parent == null) { return null; }
            var parentRect = Parent.AbsoluteRect();
            var thisRect = this.AbsoluteRect();

            // No clip is needed when the parent fully contains this control; a null result is
            // accepted by the caller's using block.
            if (parentRect.Contains(thisRect)) { return null; }

            var intersectRect = parentRect.Intersection(thisRect);

            return gfx.TrapClip(intersectRect);
        }

        public void PaintScrollbars(IGraphics gfx)
        {
            using (TrapClipForScrollbarsIfNecessary(gfx))
            {
                if (AllowScrollbars)
                {
                    _VerticalScroller.DoPaint(gfx);
                    _HorizontalScroller.DoPaint(gfx);
                }

                // Children paint inside this control's clip, so their bars are also cut at this
                // control's visible bounds.
                foreach (var c in Children)
                {
                    c.PaintScrollbars(gfx);
                }
            }
        }

        public void Reset()
        {
            foreach (var renderer in Renderers)
            {
                renderer.Reset();
            }
            foreach (var c in Children)
            {
                c.Reset();
            }
        }

        public void Update()
        {
            // Pending scroll is applied first so that the renderer update works on the shifted
            // bitmap with the new invalid strips.
            ApplyScroll();
            Renderer.Update();
        }

        public void SetFocus()
        {
            Root?.SetFocus(this);
        }

        public void SetCapture()
        {
            Root?.SetCapture(this);
        }

        public void ReleaseCapture()
        {
            Root?.ReleaseCapture();
        }

        public void AddPaintNodeHost(DxPaintNodeHost paintHost)
        {
            _PaintNodeHosts.Add(paintHost);
        }

        public void RemovePaintNodeHost(DxPaintNodeHost paintHost)
        {
            _PaintNodeHosts.Remove(paintHost);
        }

        public Point AbsoluteLocation
        {
            get
            {
                var result = Point.EMPTY;
                var iter = this;

                // Sums each control's Rect.Location up to the first parent that is not a
                // DxSubControl, so the root's own location is not added. Example: child at (5,5)
                // in a sub-control at (100,50) gives (105,55).
                while (iter != null)
                {
                    result += iter.Rect.Location;
                    iter = iter.Parent as DxSubControl;
                }

                return result;
            }
        }

        private Rect _Rect;

        public Rect Rect
        {
            get { return _Rect; }
            set
            {
                // The order matters: renderers are resized first, then the host is told about the
                // new container size, and then the scrollbars are laid out against the new rect.
                _Rect = value;
                foreach (var renderer in Renderers)
                {
                    renderer.UpdateSize();
                }
                Host?.OnContainerResize();
                Host?.DoHost_Resize();

                ResizeScrollbars();
            }
        }

        public void UpdateRenderers()
        {
            Renderers.ForEach(x => x.UpdateSize());

            foreach (var child in _Children)
            {
                child.UpdateRenderers();
            }
        }

        private Point _Offset;

        /// <summary>
        /// When there is no root, 96 is used as the DPI.
        /// </summary>
        public int Dpi => Root?.Dpi ?? 96;

        /// <summary>
        /// Call the methods that should fire when a control gains focus.
        /// </summary>
        public void DoGotFocus()
        {
        }

        /// <summary>
        /// Call the methods that should fire when a control loses focus.
        /// </summary>
        public bool DoLostFocus()
        {
            // Always returns true.
            return true;
        }
    }
}
