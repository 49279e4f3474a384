// Written for the build: the renderers of the Direct2D controls are not in this repository. This is a
// plain stand-in with the members the controls call: each renderer keeps a target bitmap the size of
// its control and the rectangles invalidated since the last update, and on update redraws each of them
// into the bitmap through a DxGraphics handed to its host or paint node.
using System;
using System.Collections.Generic;
using Quaratia.Platform.Drawing;
using Quaratia.Platform.RichTextServices;
using SharpDX.Direct2D1;

namespace Quaratia.Platform.Win32.Direct2d
{
    public abstract class DxRenderer : IDisposable
    {
        private readonly List<Rect> _InvalidRects = new List<Rect>();

        protected DxRenderer(IDxControl control)
        {
            Control = control;
        }

        public IDxControl Control { get; }
        public Bitmap1 Bitmap { get; private set; }
        public DeviceContext Context => Control?.Root?.D2D?.Context;
        public IReadOnlyList<Rect> InvalidRects => _InvalidRects;

        /// <summary>The part of the bitmap the control's content uses, and the zoom it was drawn at (1, anchored at the origin).</summary>
        public Size UsedSize => Control.Rect.Size;
        public double CurrentZoom { get; set; } = 1.0;
        public Point ZoomAnchor { get; set; } = Point.EMPTY;

        public void UpdateSize()
        {
            CleanupBitmap();
            var context = Context;
            if (context == null) return;
            var size = Control.Rect.Size;
            if (size.Width < 1 || size.Height < 1) return;
            Bitmap = new Bitmap1(context, size.ToSize2(), DxHelpers.DEFAULT_BITMAP_PROPERTIES);
            Invalidate();
        }

        public void CleanupBitmap()
        {
            Bitmap?.Dispose();
            Bitmap = null;
        }

        public void Invalidate() => Invalidate(new Rect(Point.EMPTY, Control.Rect.Size));

        public void Invalidate(Rect? rect)
        {
            if (rect == null) Invalidate();
            else _InvalidRects.Add(rect.Value);
        }

        public void InvalidateScrollRect() => Invalidate();

        public void InvalidateScrollRect(Rect rect) => _InvalidRects.Add(rect);

        public void UpdateInvalidRectsForScroll(Point offset)
        {
            for (var i = 0; i < _InvalidRects.Count; i++)
                _InvalidRects[i] = _InvalidRects[i] - offset;
        }

        public void Reset()
        {
            _InvalidRects.Clear();
            UpdateSize();
        }

        /// <summary>
        /// Redraws each pending rectangle into the bitmap: cleared to the control's back colour, then
        /// rendered over in the control's logical units (its pixels over its scale).
        /// </summary>
        public void Update()
        {
            var context = Context;
            if (Bitmap != null && context != null)
            {
                using (var target = context.Target)
                {
                    context.Target = Bitmap;
                    try
                    {
                        foreach (var rect in _InvalidRects)
                        {
                            using (context.TrapDraw())
                            using (context.TrapSave())
                            using (var g = new DxGraphics(context, LineHeightOptions.Root, new[] { rect }, new Rect(Point.EMPTY, Control.Rect.Size), false))
                            {
                                g.ResetTransform(true);
                                context.PushAxisAlignedClip(rect.ToRawRectangleF(), AntialiasMode.Aliased);
                                g.Clear(Control.BackColor);
                                g.ScaleTransform(Control.Scale(), Control.Scale(), true);
                                Render(g);
                                context.PopAxisAlignedClip();
                            }
                        }
                    }
                    finally
                    {
                        context.Target = target;
                    }
                }
            }
            _InvalidRects.Clear();
        }

        protected abstract void Render(DxGraphics graphics);

        public void Dispose() => CleanupBitmap();
    }

    /// <summary>The renderer of a sub control's windowless host.</summary>
    public class DxHostRenderer : DxRenderer
    {
        public DxHostRenderer(IDxControl control)
            : base(control)
        {
        }

        public DxHost Host { get; set; }

        protected override void Render(DxGraphics graphics) => Host?.DoHost_Paint(graphics);
    }

    /// <summary>The renderer of one paint node that a host registered.</summary>
    public class DxPaintNodeHost : DxRenderer
    {
        public DxPaintNodeHost(IDxControl control, Drawing.PaintNode paintNode)
            : base(control)
        {
            PaintNode = paintNode;
        }

        public Drawing.PaintNode PaintNode { get; }

        /// <summary>The node draws in content units, so the control's scroll offset is taken off.</summary>
        protected override void Render(DxGraphics graphics)
        {
            using (DxPerfTool.Log(DxEvent.PaintNodeRender, PaintNode.Name))
            {
                graphics.TranslateTransform(Point.EMPTY - Control.ScrollOffset / Control.Scale());
                PaintNode.Paint(graphics);
            }
        }
    }
}
