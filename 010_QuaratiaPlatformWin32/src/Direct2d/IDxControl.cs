/*
 * Describes a Direct2D-drawn control: its place in a tree of root, parent and child controls,
 * geometry, scroll offset, DPI, window handle, host and renderers. It also covers coordinate
 * conversion, invalidation and scrolling, focus and capture, and the registration of paint node
 * hosts. IDxFocusable keeps the two focus notifications separate so other types can implement them
 * alone.
 */
using System;
using System.Collections.Generic;
using Quaratia.Platform.Drawing;
using Quaratia.Platform.RichTextServices;
using Quaratia.Win32Wrapper.Windows;

namespace Quaratia.Platform.Win32.Direct2d
{
	public interface IDxControl : IDxFocusable, IDisposable
	{
		DxDrawingControl Root { get; }
		IDxControl Parent { get; }

		Point ScrollOffset { get; }

		Rect Rect { get; set; }

		bool Visible { get; set; }

		int Dpi { get; }

		Dx2DHwndContainer D2D { get; }
		IntPtr Handle { get; }

		DxHost Host { get; set; }

		DxHostRenderer Renderer { get; }

		IReadOnlyList<DxSubControl> Children { get; }
		void AddControl(DxSubControl subControl);
		void RemoveControl(DxSubControl subControl);

		AxColor BackColor { get; set; }

		IGraphics GetGraphics(LineHeightOptions lineHeight);

		Point ScreenToClient(Point p);
		Point ClientToScreen(Point p);

		void Invalidate(Rect? invalidRect = default(Rect?));

		/// <summary>
		/// Callers must pass false explicitly to defer the update.
		/// </summary>
		void Scroll(double dx, double dy, bool updateImmediately = true);

		void Update();

		void SetFocus();
		void SetCapture();
		void ReleaseCapture();

		void AddPaintNodeHost(DxPaintNodeHost paintHost);
		void RemovePaintNodeHost(DxPaintNodeHost paintHost);
		IEnumerable<DxRenderer> Renderers { get; }
	}

	public interface IDxFocusable
	{
		void DoGotFocus();
		bool DoLostFocus();
	}
}
