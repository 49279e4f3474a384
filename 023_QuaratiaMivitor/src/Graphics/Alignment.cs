/*
 * Pairs a horizontal and a vertical alignment; pattern fills use it to place their image.
 */
using Quaratia.Mivitor.MivitorToRP;

namespace Quaratia.Mivitor.Graphics
{
    [TsExport]
    internal struct Alignment
    {
        public HorizontalAlignment Horizontal { get; set; }
        public VerticalAlignment Vertical { get; set; }
    }
}
