/*
 * Rich text as an array of paragraphs, which the converter builds one paragraph at a time.
 */
namespace Quaratia.Mivitor.Graphics
{
    [TsExport]
    class AttributedString
    {
        public Paragraph[] Paragraphs { get; set; }
    }
}
