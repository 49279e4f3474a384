/*
 * Declares an extension hook that lets window observers paint into a Direct2D graphics, and an
 * enumeration naming rendering and bitmap stages such as composite, present, scroll and layer
 * push.
 */
using System.Collections.Generic;
using System.Drawing;
using Quaratia.Models.Shapes.ObjectPersistence;
using Quaratia.Platform.Drawing;
using Quaratia.Platform.RichTextServices;
using Quaratia.Platform.Win32.Direct2d.Text;
using Quaratia.Platform.Win32.WinApi;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.Mathematics.Interop;
using Color = System.Drawing.Color;
using D2D1 = SharpDX.Direct2D1;
using DRectF = SharpDX.Mathematics.Interop.RawRectangleF;

namespace Quaratia.Platform.Win32.Direct2d
{
	public interface IDxControlExtension : Quaratia.Win32Wrapper.Windows.IHwndObserver
	{
		/// <summary>
		/// Receives the graphics to draw into together with the control's invalid rectangles.
		/// </summary>
		bool DxPaint(Quaratia.Platform.Drawing.IGraphics gfx, List<Rect> controlInvalidRects);
	}

	public enum DxEvent
	{
		DrawingControlRender,
		DrawingControlBackground,
		PaintNodeRender,
		PaintNodeComposite,
		BitmapSave,
		BitmapLoad,
		DXGIPresent,
		ScrollBitmap,
		PushLayer,
		LoadWicImage,
		PaintDiagramObjects,
		CreateBitmap
	}
}
