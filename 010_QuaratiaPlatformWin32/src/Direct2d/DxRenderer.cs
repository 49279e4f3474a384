// Written for the build: the renderers of the Direct2D controls are not in this repository. This is a
// plain stand-in with the members the controls call: each renderer keeps a target bitmap the size of
// its control and the rectangles invalidated since the last update; drawing into it is the desktop
// application's renderer and is not rebuilt here.
using System;
using System.Collections.Generic;
using Quaratia.Platform.Drawing;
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

        /// <summary>Takes the pending rectangles; painting them is the application's renderer.</summary>
        public void Update() => _InvalidRects.Clear();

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
    }
}
