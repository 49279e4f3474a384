using System.Collections.Generic;
using Quaratia.DocumentModel;
using Quaratia.DocumentModel.Interaction;

namespace Quaratia.DocumentAPI
{
    public partial class RPScreenshotRenderer
    {
        /// <summary>
        /// Applies the load actions that change widgets, in list order: value-setting expressions
        /// and moves.
        /// </summary>
        private void PrepareWidgetsForActions(DocumentModel.Diagram d, List<IxAction> actionsToApply)
        {
            foreach (var action in actionsToApply)
            {
                if (action is IxExprAction exprAction)
                {
                    ProcessExprAction(exprAction);
                }
                else if (action is IxMoveWidgetAction moveAction)
                {
                    foreach (KeyValuePair<DiagramObjectPath, MoveWidgetInfo> kvp in moveAction.PathsInfoMap)
                    {
                        MoveWidget(moveAction, kvp.Key, kvp.Value);
                    }
                }
            }
        }
    }
}
