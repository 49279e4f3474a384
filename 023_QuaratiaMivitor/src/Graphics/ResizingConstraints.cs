/*
 * Six independent flags, one each for height, width, bottom, top, right and left, each marking
 * that measure as fixed; all default to false.
 */
namespace Quaratia.Mivitor.Graphics {
    internal class ResizingConstraints {
        public bool HasFixedHeight { get; set; }
        public bool HasFixedWidth { get; set; }
        public bool HasFixedBottom { get; set; }
        public bool HasFixedTop { get; set; }
        public bool HasFixedRight { get; set; }
        public bool HasFixedLeft { get; set; }
    }
}
