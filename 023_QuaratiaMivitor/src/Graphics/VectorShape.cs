/*
 * Shape base for vector kinds, adding only a BooleanOperation value.
 */
namespace Quaratia.Mivitor.Graphics {
    internal class VectorShape : Shape {
        public BooleanOperation BooleanOperation { get; set; }
    }
}
