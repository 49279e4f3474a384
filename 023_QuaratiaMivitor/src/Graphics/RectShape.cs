/*
 * Vector shape adding Corners and Border number arrays, with no length fixed here.
 */
namespace Quaratia.Mivitor.Graphics {
    internal class RectShape : VectorShape {
        public double[] Corners { get; set; }
        public double[] Border { get; set; }
    }
}
