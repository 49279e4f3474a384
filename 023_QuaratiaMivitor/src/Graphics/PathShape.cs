/*
 * Vector shape described two ways: structured Path objects, which the circle and rectangle checks
 * read, and SVG path strings with a winding rule.
 */
namespace Quaratia.Mivitor.Graphics {
    internal class PathShape : VectorShape {
        public Path[] Paths { get; set; }
        public SVGPath[] SVGPaths { get; set; }
    }

    internal class SVGPath {
        public WindingRule WindingRule { get; set; }
        public string Data { get; set; }
    }
}
