/*
 * One paragraph of text: its inline pieces in order, horizontal alignment, line spacing and list
 * formatting.
 */
using Newtonsoft.Json;


namespace Quaratia.Mivitor.Graphics {
    internal class Paragraph {
        public Inline[] Inlines { get; set; }
        public StringHorizontalAlignment HorizontalAlignment { get; set; }
        public double LineSpacing { get; set; }
        public TextListInfo TextListInfo { get; set; }
    }
}
