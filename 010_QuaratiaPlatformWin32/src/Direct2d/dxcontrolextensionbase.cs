/*
 * Base for Direct2D control extensions whose default paint hook draws nothing and returns false,
 * so subclasses override it.
 */
using System.Collections.Generic;

using Quaratia.Platform.Drawing;
using Quaratia.Win32Wrapper.Windows;

namespace Quaratia.Platform.Win32.Direct2d
{
    public class DxControlExtensionBase : HwndObserverBase, IDxControlExtension
    {
        public virtual bool DxPaint(IGraphics gfx, List<Rect> controlInvalidRects)
        {
            return false;
        }
    }
}
