/*
 * List formatting for a paragraph: nesting level, list marker text and list type.
 */
namespace Quaratia.Mivitor.Graphics {
    internal class TextListInfo {
        public int IndentLevel { get; set; }
        public string ListChar { get; set; }
        public TextListType ListType { get; set; }
    }
}
