/*
 * Base for pieces of text content, tagged with an InlineType; Run and Span derive from it.
 */
using Newtonsoft.Json;

using System;

namespace Quaratia.Mivitor.Graphics {
    internal class Inline {
        public InlineType Type { get; set; }
    }
}
