/*
 * Input to the freemium overage check: the target organization plus how many documents and
 * whiteboards would be added.
 */
using ValdeRo.Model.NH;

namespace zalledor.Security;

public class MoveCloudPlusItemsOperation
{
    public required SubInstance Organization { get; init; }
    public Filesystem? Filesystem { get; init; }
    public required int DocumentCount { get; init; }
    public required int WhiteboardCount { get; init; }
}
