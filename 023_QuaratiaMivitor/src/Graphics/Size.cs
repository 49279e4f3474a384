/*
 * Mutable value type holding a width and a height, set through the constructor or the properties.
 */
namespace Quaratia.Mivitor.Graphics {
    internal struct Size {
        public Size(double width, double height) {
            Width = width;
            Height = height;
        }
        public double Width { get; set; }
        public double Height { get; set; }
    }
}
