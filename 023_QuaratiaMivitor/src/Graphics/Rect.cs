/*
 * Rectangle given by a location point and a size.
 */
namespace Quaratia.Mivitor.Graphics {
    internal class Rect {
        public Point Location { get; set; }
        public Size Size { get; set; }
    }
}
