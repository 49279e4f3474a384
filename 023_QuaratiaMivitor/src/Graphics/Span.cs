/*
 * Inline that nests further inlines and adds a line height, so text forms a tree.
 */
using Newtonsoft.Json;

using System;

namespace Quaratia.Mivitor.Graphics {
    internal class Span : Inline {
        public Inline[] Inlines { get; set; }
        public double LineHeight { get; set; }
    }
}
