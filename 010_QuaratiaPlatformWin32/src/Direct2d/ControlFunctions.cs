/*
 * Extension helpers that turn a control's DPI into a scale factor and convert its rectangle into
 * coordinates summed up the parent chain.
 */
using Quaratia.Event;
using Quaratia.Platform.Drawing;

// ReSharper disable once CheckNamespace
namespace Quaratia.Platform.Win32.Direct2d
{
	public static class ControlFunctions
	{
		public static float Scale (this IDxControl control)
		{
			if (control == null)
				return 1;

			// 96 DPI gives 1.0 and 144 gives 1.5.
			return control.Dpi / 96f;
		}

		public static Point AbsoluteLocation(this IDxControl control)
		{
			var location = control.Rect.Location;
			if (control.Parent != null)
				location += control.Parent.AbsoluteLocation();
			return location;
		}

		public static Rect AbsoluteRect(this IDxControl control)
		{
			var rect = control.Rect;
			if (control.Parent != null)
				rect += control.Parent.AbsoluteLocation();
			return rect;
		}
	}
}
