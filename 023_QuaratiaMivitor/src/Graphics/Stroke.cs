/*
 * Stroke paint given by any Fill kind, plus its alignment.
 */
using Newtonsoft.Json;


namespace Quaratia.Mivitor.Graphics {
    internal class Stroke {
        public Fill Fill { get; set; }
        public StrokeAlignment Alignment { get; set; }
    }
}
