/*
 * Models a scrollbar knob drawn inside a DxSubControl. DoubleValue holds the position as a
 * fraction from 0 to 1, and the knob's location and size come from that fraction, the track
 * rectangle and KnobProportion. A MouseDown outside the knob first jumps the value to the clicked
 * fraction. Either way, it captures the mouse and records the pointer's offset from the knob.
 * MouseMove turns the dragged knob position back into a fraction, and MouseUp ends capture.
 * CheckHotZone tracks whether the pointer is near the knob, which widens the knob, and it waits
 * until release while a drag is in progress.
 */
using Quaratia.MathLib;
using Quaratia.Platform.Drawing;
using Quaratia.Event;

namespace Quaratia.Platform.Win32.Direct2d
{
	class DxScroller
	{
		public DxScroller (DxSubControl target)
		{
			Target = target;
		}

		public DxSubControl Target { get; set; }
		private bool _Enabled;
		public bool Enabled
		{
			get => _Enabled;
			set
			{
				_Enabled = value;
				Invalidate();
			}
		}

		private bool _Visible;
		public bool Visible
		{
			get => _Visible;
			set
			{
				_Visible = value;
				Invalidate();
			}
		}

		public double KnobProportion { get; set; }

		private Rect _Rect;
		private Rect _RectPlusHotZone;
		/// <summary>
		/// The getter returns the track widened across its thickness to the scaled hot-zone size,
		/// not the rectangle that was set. All knob geometry uses the stored _Rect.
		/// </summary>
		public Rect Rect
		{
			get => _RectPlusHotZone;
			set
			{
				_Rect = value;
				_RectPlusHotZone = AdjustedRect(_Rect, AxPlatform.Theme.ScrollHotZoneSize * Target.Scale());
			}
		}

		private bool _IsHorizontal => _Rect.Width > _Rect.Height;

		private bool _SettingValue;
		private double _DoubleValue;

		/// <summary>
		/// Knob travel equals track length minus knob length. For example, a 400-high track with a
		/// 100-high knob gives 300.
		/// </summary>
		private double _MaxScroll => _IsHorizontal ? (_Rect.Width - _KnobSize.Width) : (_Rect.Height - _KnobSize.Height);

		public double DoubleValue
		{
			get => _DoubleValue;
			set
			{
				// Blocks re-entry, so a ValueChanged handler that sets DoubleValue again has its
				// nested set dropped.
				if (!_SettingValue)
				{
					_SettingValue = true;
					var originalDoubleValue = _DoubleValue;
					var originalKnobRect = _KnobRect;
					_DoubleValue = value.Trap(0, 1);
					if (System.Math.Abs(originalDoubleValue - value) > 0.0001)
					{
						// The old knob area is invalidated first, then the new one, so both the
						// area the knob left and the area it now covers repaint.
						Target.Root?.Invalidate(originalKnobRect);
						Invalidate();
						OnValueChanged(System.EventArgs.Empty);
					}
					_SettingValue = false;
				}
			}
		}

		private readonly AxWeakEvent _ValueChanged = new AxWeakEvent();
		public event System.EventHandler ValueChanged
		{
			add => _ValueChanged.Add(value);
			remove => _ValueChanged.Remove(value);
		}

		private void OnValueChanged (System.EventArgs e)
		{
			_ValueChanged.Invoke(this, e);
		}

		private Rect _KnobRect
		{
			get
			{
				Rect result = new Rect(_KnobLocation, _KnobSize);
				if (_MouseOverHotZone)
				{
					result = AdjustedRect(result, AxPlatform.Theme.ScrollbarWidthMouseOver * Target.Scale());
				}
				return result;
			}
		}

		private Point _KnobLocation
		{
			get
			{
				double offset = DoubleValue.Trap(0, 1) * _MaxScroll;
				return _IsHorizontal ? new Point(_Rect.X + offset, _Rect.Y) : new Point(_Rect.X, _Rect.Y + offset);
			}
		}

		private Size _KnobSize
		{
			get
			{
				var size = _Rect.Size;
				var maxSize = _IsHorizontal ? size.Width : size.Height;
				var adjustedKnobSize = System.Math.Min(KnobProportion, 1) * maxSize;
				// Knob length is KnobProportion of the track, capped at the full track. Tracks
				// longer than 80 also get an 80-unit minimum. Examples: 0.1 of a 400 track gives
				// 80, and 0.5 of a 60 track stays 30.
				var knobSize = maxSize > 80 ? System.Math.Max(adjustedKnobSize, 80) : adjustedKnobSize;
				return _IsHorizontal ? new Size(knobSize, size.Height) : new Size(size.Width, knobSize);
			}
		}

		private Point HostPointToLocalPoint (Point hostPoint)
		{
			return (hostPoint - _Rect.Location);
		}

		private double PointToDoubleValue (Point point)
		{
			point = HostPointToLocalPoint(point);
			// Divides by the full track length, not the travel. Clicking 200 into a 400 track
			// gives 0.5.
			var knobPos = point / _Rect.Size;
			return _IsHorizontal ? knobPos.X : knobPos.Y;
		}

		private bool _Captured;
		private Point _CaptureDelta;
		public void MouseDown (Point mousePoint)
		{
			if (!_KnobRect.Contains(mousePoint))
				DoubleValue = PointToDoubleValue(mousePoint);
			_Captured = true;
			_CaptureDelta = mousePoint - _KnobLocation;
		}

		public void MouseMove (Point mousePoint)
		{
			// A knob that fills the track has no travel, so dragging it leaves the value as is.
			if (!_Captured || _MaxScroll <= 0) return;
			// Subtracting the grab offset keeps the same spot of the knob under the pointer.
			// Dividing by travel maps the knob's start to 0..1, which DoubleValue then clamps.
			var knobPos = (HostPointToLocalPoint(mousePoint) - _CaptureDelta) / _MaxScroll;
			DoubleValue = _IsHorizontal ? knobPos.X : knobPos.Y;
		}

		public void MouseUp ()
		{
			_Captured = false;

			// Replays the last point seen during the drag, so the hot-zone state catches up with
			// where the pointer ended.
			CheckHotZone(_LastCapturedPoint);
		}

		public void Invalidate ()
		{
			Target.Root?.Invalidate(_KnobRect);
		}

		public void DoPaint (IGraphics gfx)
		{
			// The knob stays painted while captured, even if it becomes disabled or hidden
			// mid-drag.
			if ((Enabled && Visible) || _Captured)
				Platform.Theme.Current.DrawScrollKnob(gfx, _KnobRect, _MouseOverHotZone ? AxPlatform.Theme.AddedMouseOverScrollbarCornerRadius : 0);
		}

		private Rect AdjustedRect (Rect rect, double newSize)
		{
			// Grows the rect across its thickness to newSize, extending toward the top or the
			// left. Example: a vertical rect 8 wide at X 100 with newSize 12 becomes 12 wide at X
			// 96.
			var adjustment = newSize - (_IsHorizontal ? rect.Height : rect.Width);
			return new Rect(rect.Location - (_IsHorizontal ? new Point(0, adjustment) : new Point(adjustment, 0)), rect.Size + (_IsHorizontal ? new Size(0, adjustment) : new Size(adjustment, 0)));
		}

		private Rect _HotZoneRect => AdjustedRect(new Rect(_KnobLocation, _KnobSize), AxPlatform.Theme.ScrollHotZoneSize * Target.Scale());
		private bool _MouseOverHotZone;
		private Point _LastCapturedPoint;

		internal void CheckHotZone (Point point)
		{
			if (_Captured)
			{
				_LastCapturedPoint = point;
				return;
			}

			var temp = _HotZoneRect.Contains(point);
			if (_MouseOverHotZone == temp) return;
			// The knob rect differs between the two hot-zone states, so both the old and the new
			// area are invalidated around the flag change.
			Invalidate();
			_MouseOverHotZone = temp;
			Invalidate();
		}
	}
}
