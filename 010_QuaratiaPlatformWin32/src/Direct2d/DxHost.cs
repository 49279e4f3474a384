/*
 * Connects windowless controls to a Direct2D-backed IDxControl, converting between the logical
 * coordinates of the windowless layer and the control's device pixels by multiplying or dividing
 * by ControlFunctions.Scale(Control). Invalidation, capture, focus and scrolling are forwarded to
 * Control, and each registered paint node gets its own DxPaintNodeHost. Native controls arrive
 * inside containers: text editors observe the root control, while sub-controls become children of
 * Control, and SyncNativeControlProperties places both in device pixels. The class is also the OLE
 * drop source for DoDragDrop. Many members dereference Control without a null check, so it must be
 * set before they are called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Quaratia.DragDrop;
using Quaratia.Linq;
using Quaratia.Platform.Drawing;
using Quaratia.Platform.WindowlessControls;
using Quaratia.Utils;
using Win32Wrapper = Quaratia.Win32Wrapper;

namespace Quaratia.Platform.Win32.Direct2d
{
	public class DxHost : WindowlessControlHost, Win32Wrapper.Ole32.IDropSource, IDisposable
	{
		public IDxControl Control { get; set; }

		/// <summary>
		/// Add in RegisterPaintNode throws if the same node is registered twice; Dispose disposes
		/// every host in this map.
		/// </summary>
		private Dictionary<Drawing.PaintNode, DxPaintNodeHost> _PaintNodesToHosts = new();

		private bool _SuspendLayout = false;

		private List<NativeControlContainer> _NativeContainers = new();

		/// <summary>
		/// RemoveNativeControl unregisters editors from this stored root, not the current
		/// Control.Root, and each added text editor overwrites it.
		/// </summary>
		private DxDrawingControl _ObservedControl { get; set; }

		public DxHost()
		{
		}

		public void Dispose()
		{
			foreach (var host in _PaintNodesToHosts.Values)
			{
				host.Dispose();
			}

			Control?.Dispose();
		}

		/// <summary>
		/// Logical size is device size divided by scale, e.g. 200x100 pixels at scale 2 gives
		/// 100x50; an empty size is used when Control is null.
		/// </summary>
		public override Drawing.Size ScrollViewSize => (Control?.Rect.Size ?? Drawing.Size.EMPTY) / ControlFunctions.Scale(Control);
		public override Drawing.Size ContainerSize => Control.Rect.Size;

		public override Drawing.Point CurrentMousePosition
		{
			get
			{
				// GetCursorPos fills in screen coordinates, which are returned unscaled.
				Win32Wrapper.Drawing.Point p = new();
				Win32Wrapper.User32.User32Methods.GetCursorPos(ref p);
				return p.ToAxPoint();
			}
		}

		public override bool IsFocusScope { get; set; } = false;

		public override void AddNativeControl(NativeControlContainer container)
		{
			_NativeContainers.Add(container);

			var nativeControl = container.Adapter.NativeControl;
			// Text editors are not children of Control, so they observe the root and are
			// positioned immediately; sub-controls are positioned on the next sync.
			if (nativeControl is Text.DxTextEditor textEditor)
			{
				_ObservedControl = Control.Root;
				_ObservedControl.AddObserver(textEditor);
				SyncNativeControlProperties(container);
			}
			else if (nativeControl is DxSubControl subControl)
			{
				Control.AddControl(subControl);
			}
		}

		public override Drawing.IGraphics CreateGraphics(RichTextServices.LineHeightOptions lineHeight)
		{
			return Control.GetGraphics(lineHeight);
		}

		public override void DisappearingAnimation()
		{

		}

		[DllImport("ole32.dll", EntryPoint = "DoDragDrop")]
		private static extern int DoDragDrop(
			System.Runtime.InteropServices.ComTypes.IDataObject pDataObject,
			Win32Wrapper.Ole32.IDropSource pDropSource,
			int dwOKEffect,
			int[] pdwEffect
		);

		public override AxDragDropEffects DoDragDrop(AxDataObject data, AxDragDropEffects effects)
		{
			// Clears any layout suspension before the modal OLE drag loop starts.
			ResumeLayout();

			int[] pdwEffects = new int[1];
			// The data provider must implement IPlatformObject wrapping a COM IDataObject, or
			// these casts throw.
			var netData = (System.Runtime.InteropServices.ComTypes.IDataObject)(((IPlatformObject)data.Provider).NativeObject);

			// The caller gets back the effect that the drop target actually performed.
			DoDragDrop(netData, this, (int)effects, pdwEffects);
			return (AxDragDropEffects)pdwEffects[0];
		}

		public override void HideToolTip()
		{
			Control?.Root?.Window?.HideToolTip();
		}

		public override Drawing.Point ScreenPointToHostPoint(Drawing.Point rawScreen)
		{
			if (Control == null)
			{
				return rawScreen;
			}
			else
			{
				// Client pixels are divided by scale, e.g. client (300,150) at scale 1.5 gives
				// (200,100); HostPointToScreenPoint does the inverse.
				return Control.ScreenToClient(rawScreen) / ControlFunctions.Scale(Control);
			}
		}

		public override Drawing.Point HostPointToScreenPoint(Drawing.Point p)
		{
			if (Control == null)
			{
				return p;
			}
			else
			{
				return Control.ClientToScreen(p * ControlFunctions.Scale(Control));
			}
		}

		public override void Invalidate(Drawing.Rect rect)
		{
			Control?.Renderer.Invalidate(rect * ControlFunctions.Scale(Control));
		}

		public override void RegisterPaintNode(Drawing.PaintNode node)
		{
			var host = new DxPaintNodeHost(Control, node);
			Control.AddPaintNodeHost(host);
			_PaintNodesToHosts.Add(node, host);
		}

		public override void Invalidate(Drawing.PaintNode node, Drawing.Rect? rect = null)
		{
			if (_PaintNodesToHosts.ContainsKey(node))
			{
				var host = _PaintNodesToHosts[node];
				// A null rect stays null through the lifted multiply and subtract; otherwise it is
				// scaled to pixels and shifted by the scroll offset. Unregistered nodes are
				// ignored.
				host.Invalidate((rect == null ? null : ((Drawing.Rect?)rect) * ControlFunctions.Scale(Control)) - Control.ScrollOffset);
			}
		}

		public override void RemoveNativeControl(NativeControlContainer container)
		{
			var nativeControl = container.Adapter.NativeControl;

			_NativeContainers.Remove(container);

			if (nativeControl is Text.DxTextEditor textEditor)
			{
				_ObservedControl.RemoveObserver(textEditor);
			}
			else if (nativeControl is DxSubControl subControl)
			{
				Control.RemoveControl(subControl);
			}
		}

		public override void ShowToolTip(WindowlessControl control, Drawing.Point location, string text)
		{
			Control.Root?.Window.ShowtoolTip(control.PointToScreen(location), text);
		}

		public override IDisposable SuspendLayout()
		{
			// Nested calls get null, so only the outermost caller receives a Trapper whose action
			// is ResumeLayout.
			if (_SuspendLayout)
			{
				return null;
			}
			ResumeLayout();
			_SuspendLayout = true;
			return new Trapper(new AxAction(ResumeLayout));
		}

		private void ResumeLayout()
		{
			_SuspendLayout = false;
		}

		/// <summary>
		/// Depth-first: every descendant syncs its own host before this control's host does.
		/// </summary>
		private void SyncSubControls(DxSubControl con)
		{
			foreach (DxSubControl child in con.Children)
			{
				SyncSubControls(child);
			}
			con.Host?.SyncNativeContainers();
		}

		public void SyncNativeContainers()
		{
			foreach (var container in _NativeContainers)
			{
				SyncNativeControlProperties(container);
			}
		}
		/// <summary>
		/// Intersects the control's absolute rect with each ancestor's, so the editor is clipped to
		/// the area visible through the whole parent chain.
		/// </summary>
		private Drawing.Rect GetTextEditorClipRec()
		{
			var rec = ControlFunctions.AbsoluteRect(Control);
			var parent = Control;
			while (parent.Parent != null)
			{
				rec = rec.Intersection(ControlFunctions.AbsoluteRect(parent.Parent));
				parent = parent.Parent;
			}

			return rec;
		}

		public override void SyncNativeControlProperties(NativeControlContainer container)
		{
			if (container.Adapter == null)
			{
				return;
			}
			var control = container.Adapter.NativeControl;
			float scale = ControlFunctions.Scale(Control);
			var loc = container.PointToHost(container.OffsetPoint, true) * scale;
			var size = (container.Size + container.OffsetSize) * scale;
			// Height is clamped to zero or more; width is passed through unchanged.
			var s = new Drawing.Size(size.Width, Math.Max(size.Height, 0));
			if (control is DxSubControl subControl)
			{
				subControl.Rect = (loc, s);
				subControl.Visible = container.Visible;
				SyncSubControls(subControl);
			}
			else if (control is Text.DxTextEditor textEditor)
			{
				textEditor.ClipRect = GetTextEditorClipRec();
				// Editors are placed in absolute coordinates, so the control's absolute location
				// is added to the host-relative point.
				textEditor.EditorLocation = loc + ControlFunctions.AbsoluteLocation(Control);
				textEditor.EditorSize = (Drawing.Size?)s;
				textEditor.Visible = container.Visible;
			}
		}

		protected override void CaptureHost()
		{
			Control.SetCapture();
		}

		protected override bool FocusHost()
		{
			// Unless Finding is set, the root window is focused before the control itself, and
			// this host becomes the static focused host.
			if (!Finding)
			{
				Control.Root?.Window.Focus();
			}
			Control.SetFocus();
			WindowlessControlHost.FocusedHost = this;
			return true;
		}

		protected override void ReleaseHostCapture()
		{
			Control.ReleaseCapture();
		}

		public override Drawing.Point ScrollLocation
		{
			get
			{
				// The offset is kept in device pixels and divided by scale to give a logical
				// location.
				return Control.ScrollOffset / ControlFunctions.Scale(Control);
			}
			set
			{
				base.ScrollToLocation(value);
			}
		}

		protected override Drawing.Point AdjustScrollLocation(Drawing.Point p)
		{
			float scale = ControlFunctions.Scale(Control);
			// Snaps the location to whole device pixels, e.g. 10.5 at scale 1.5 gives 15.75,
			// rounds to 16, and returns about 10.667.
			return (p * scale).Round(0, MidpointRounding.AwayFromZero) / scale;
		}

		protected override void ApplyScroll(Drawing.Point newLoc, Drawing.Point oldLoc)
		{
			// The delta is rounded in device pixels, e.g. a logical move of 3.3 at scale 1.5 gives
			// 4.95 and scrolls 5 pixels.
			var diff = ((newLoc - oldLoc) * ControlFunctions.Scale(Control)).Round(0, MidpointRounding.AwayFromZero);
			Control.Scroll(diff.X, diff.Y, true);
		}

		public uint QueryContinueDrag(int fEscapePressed, [In][MarshalAs(UnmanagedType.U4)] int grfKeyState)
		{
			// Escape cancels the drag, any held mouse button keeps it going, and releasing all
			// buttons drops.
			var mKeyState = (Win32Wrapper.User32.MouseInputKeyStateFlags)grfKeyState;
			if (fEscapePressed != 0)
			{
				return DragDropResults.DRAGDROP_S_CANCEL;
			}
			else if (mKeyState.LeftButton() || mKeyState.RightButton() || mKeyState.MiddleButton())
			{
				return DragDropResults.S_OK;
			}
			return DragDropResults.DRAGDROP_S_DROP;
		}

		public uint GiveFeedback([In][MarshalAs(UnmanagedType.U4)] int dwEffect)
		{
			// Returns S_OK for every effect, ignoring dwEffect.
			return DragDropResults.S_OK;
		}

		public void ShowScrollbarsIfNecessary()
		{

		}

		public void HideScrollbarsIfNecessary()
		{

		}
	}
}
