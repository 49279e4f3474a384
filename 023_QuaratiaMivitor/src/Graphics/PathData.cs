/*
 * Base for a path segment, tagged with its kind; LineData derives from it.
 */
using System;

using Newtonsoft.Json;

namespace Quaratia.Mivitor.Graphics {
    internal class PathData {
        public PathDataType Type { get; set; }
    }
}
