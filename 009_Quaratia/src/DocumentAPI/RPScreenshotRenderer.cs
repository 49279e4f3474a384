/*
 * Prepares a diagram so that a static screenshot looks as if its load-time interactions had
 * already run, then renders it. Preparation points inline frames at their default pages and
 * applies selected and disabled styles. It then gathers the actions of the On Page Load cases that
 * would run on the page and on its widgets, and follows the events those actions would fire (panel
 * state change, show, hide, move, focus) until no new action appears. These actions are then
 * applied to frames, dynamic panels and widgets, with the same work done for referenced masters.
 * _CurrentPageFragment is set by the public entry points and read later when "[[PageName]]" is
 * filled into text. The static AdjustPanelForInteractions path changes panels directly and returns
 * PreviousPanelState snapshots, newest first, which restore the panels when replayed in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quaratia.DocumentModel;
using Quaratia.DocumentModel.Interaction;
using Quaratia.DocumentModel.Objects;
using Quaratia.DocumentModel.Expressions;
using Quaratia.DocumentModel.SpecGen;
using Quaratia.Constants;
using Quaratia.Platform;
using Quaratia.Platform.Drawing;
using Quaratia.Platform.ObjectPersistanceContext;

namespace Quaratia.DocumentAPI
{
    using Quaratia.DocumentModel.Extensions;

    using Linq;

    public partial class RPScreenshotRenderer
    {
        /// <summary>
        /// Page fragment that owns the diagram last passed to RenderScreenshot or to the public
        /// PrepareDiagram; diagrams prepared through recursion (framed pages, referenced masters)
        /// do not change it, so "[[PageName]]" inside them takes the outer fragment's name when
        /// that fragment is a Page.
        /// </summary>
        private PageFragment _CurrentPageFragment;

        /// <summary>
        /// Document used to load the packages that inline frames point at; it must be set before a
        /// diagram with frames is prepared.
        /// </summary>
        public RPDocument RPDocument { get; set; }

        /// <summary>
        /// This function will render the given diagram to a bitmap and return it.
        /// </summary>
        public Platform.Drawing.IImage RenderScreenshot(RPDiagram diagram, GeneratorSpecOptions options)
        {
            // Unwraps the API wrapper to the model diagram; d.Owner must be a PageFragment, or the
            // cast below throws InvalidCastException.
            DocumentModel.Diagram d = diagram.GetObjectTypedAs<DocumentModel.Diagram>();

            DocumentModel.Objects.RepeaterFunctions.SetShouldCache(d, true);
            _CurrentPageFragment = (PageFragment)d.Owner;
            // Background styles and sketch options are on unless the options disable them;
            // footnotes follow ShowFootnotesOnScreenshot.
            return d.RenderScreenshot(!options.DisableBackgroundStyles, !options.DisableSketchOptions, options.ShowFootnotesOnScreenshot, true);
        }

        /// <summary>
        /// Records the owning fragment for later "[[PageName]]" filling, then prepares; the
        /// alreadyPrepared list is changed in place, since frame preparation adds diagram
        /// identifiers to it.
        /// </summary>
        public void PrepareDiagram(RPDiagram diagram, GeneratorSpecOptions options, bool prepFrameDefaults, List<Guid> alreadyPrepared)
        {
            DocumentModel.Diagram d = diagram.GetObjectTypedAs<DocumentModel.Diagram>();
            _CurrentPageFragment = (PageFragment)d.Owner;
            PrepareDiagram(d, options, prepFrameDefaults, alreadyPrepared);
        }

        /// <summary>
        /// Does the preparation for one diagram; it is reached for the top diagram, for each framed
        /// page and for each referenced master.
        /// </summary>
        private void PrepareDiagram(DocumentModel.Diagram d, GeneratorSpecOptions options, bool prepFrameDefaults, List<Guid> alreadyPrepared)
        {
            // Frame defaults are never loaded for referenced masters, because the recursion below
            // passes prepFrameDefaults as false.
            if (options.LoadInlineFrameDefaults && prepFrameDefaults)
            {
                PrepareInlineFrames(d, options, alreadyPrepared);
            }

            // Set Selected and Disabled widgets to the correct images before unrelated interactions.
            PrepareSelectedAndDisabledWidgets(d);

            // Everything below, including the recursion into referenced masters, runs only when
            // panel interactions are checked.
            if (options.CheckForPanelInteractions)
            {
                List<IxAction> actionsToApply = new List<IxAction>();

                PageFragment pf = d.Owner as PageFragment;

                // Interactions on page load
                if (null != pf)
                {
                    // The page's own On Page Load actions go into actionsToApply ahead of any
                    // widget's, so they keep that place in the order later steps see.
                    if (pf.HasOnPageLoadCases())
                    {
                        List<IxAction> onLoadActions = GetActionsToApply(pf.IxMap, IxEventType.OnPageLoad);

                        if (onLoadActions != null)
                        {
                            actionsToApply.AddRange(onLoadActions);
                        }
                    }

                    // interactions on diagram widget load.
                    foreach (DiagramObject dObj in d.ObjectsOfType<DiagramObject>())
                    {
                        // Widget On Load actions are looked up under the OnPageLoad event type,
                        // the same type used for the page.
                        if (dObj.HasOnLoadActions())
                        {
                            List<IxAction> onLoadWidgetActions = GetActionsToApply(dObj.IxMap, IxEventType.OnPageLoad);
                            if (onLoadWidgetActions != null)
                            {
                                actionsToApply.AddRange(onLoadWidgetActions);
                            }
                        }
                    }
                }

                if (!actionsToApply.IsNullOrEmpty())
                {
                    // Passing the same list twice is allowed because AddTriggeredActions appends
                    // only after its loop; afterwards actionsToApply also holds every action the
                    // first ones would fire in turn.
                    AddTriggeredActions(actionsToApply, actionsToApply);

                    // Each of these steps reads the full, expanded list, not only the load actions
                    // gathered above.
                    PrepareInlineFramesForActions(d, actionsToApply, options, alreadyPrepared);

                    PrepareDynamicPanelsForActions(d, actionsToApply);

                    PrepareWidgetsForActions(d, actionsToApply);
                }

                // Each referenced master is prepared with a fresh, empty frame list and without
                // frame defaults; a null or bad master is skipped.
                foreach (var r in d.ObjectsOfType<ReferenceDiagramObject>())
                {
                    if (!r.IsNullOrBadMaster)
                    {
                        PrepareDiagram(r.ReferredPage.Diagram, options, false, new List<Guid>());
                    }
                }
            }
        }
        /// <summary>
        /// Extends actionsToApply with what newActions would fire: a panel state change fires the
        /// panel's OnPanelStateChange, a fade fires OnShow or OnHide, a move fires OnMove and a
        /// focus fires OnFocus, each only for targets that resolve. Other action types fire nothing
        /// here.
        /// </summary>
        private void AddTriggeredActions(List<IxAction> actionsToApply, List<IxAction> newActions)
        {
            List<IxAction> triggeredOnLoadCaseActions = new List<IxAction>();

            foreach (IxAction rpAction in newActions)
            {
                if (rpAction is IxSetPanelStateAction)
                {
                    IxSetPanelStateAction setPanelAction = rpAction as IxSetPanelStateAction;
                    foreach (DiagramObjectPath path in setPanelAction.DiagramObjectPaths)
                    {
                        PanelDiagram state = setPanelAction.GetState(path);
                        if (state != null)
                        {
                            // The event is looked up on the parent panel of the chosen state, not
                            // on the state diagram itself.
                            List<IxAction> onLoadActions = GetActionsToApply(state.ParentPanel.IxMap, IxEventType.OnPanelStateChange);
                            if (onLoadActions != null)
                            {
                                triggeredOnLoadCaseActions.AddRange(onLoadActions);
                            }
                        }
                    }
                }
                else if (rpAction is IxFadeWidgetAction)
                {
                    IxFadeWidgetAction fadeAction = rpAction as IxFadeWidgetAction;
                    foreach (DiagramObjectPath path in fadeAction.DiagramObjectPaths)
                    {
                        DiagramObject dObj = fadeAction.GetActualObject(path);
                        if (dObj != null)
                        {
                            FadeWidgetInfo fadeInfo = fadeAction.PathsInfoMap[path];
                            List<IxAction> fadeInTriggeredActions;
                            if (fadeInfo.FadeActionType == FadeActionType.Show)
                            {
                                fadeInTriggeredActions = GetActionsToApply(dObj.IxMap, IxEventType.OnShow);
                            }
                            else if (fadeInfo.FadeActionType == FadeActionType.Hide)
                            {
                                fadeInTriggeredActions = GetActionsToApply(dObj.IxMap, IxEventType.OnHide);
                            }
                            else
                            {
                                // Toggle: a widget visible now becomes hidden and so fires OnHide;
                                // a hidden one fires OnShow.
                                fadeInTriggeredActions = GetActionsToApply(dObj.IxMap, dObj.PrototypeVisible ? IxEventType.OnHide : IxEventType.OnShow);
                            }
                            if (fadeInTriggeredActions != null)
                            {
                                triggeredOnLoadCaseActions.AddRange(fadeInTriggeredActions);
                            }
                        }
                    }
                }
                else if (rpAction is IxMoveWidgetAction)
                {
                    IxMoveWidgetAction moveAction = rpAction as IxMoveWidgetAction;
                    foreach (DiagramObjectPath path in moveAction.DiagramObjectPaths)
                    {
                        DiagramObject dObj = moveAction.GetActualObject(path);
                        if (dObj != null)
                        {
                            List<IxAction> onMovedActions = GetActionsToApply(dObj.IxMap, IxEventType.OnMove);
                            if (onMovedActions != null)
                            {
                                triggeredOnLoadCaseActions.AddRange(onMovedActions);
                            }
                        }
                    }
                }
                else if (rpAction is IxSetFocusOnWidgetAction)
                {
                    IxSetFocusOnWidgetAction focusAction = rpAction as IxSetFocusOnWidgetAction;
                    foreach (DiagramObjectPath path in focusAction.DiagramObjectPaths)
                    {
                        DiagramObject dObj = focusAction.GetActualObject(path);
                        if (dObj != null)
                        {
                            List<IxAction> onFocusedActions = GetActionsToApply(dObj.IxMap, IxEventType.OnFocus);
                            if (onFocusedActions != null)
                            {
                                triggeredOnLoadCaseActions.AddRange(onFocusedActions);
                            }
                        }
                    }
                }
            }
            // Only the fired actions NotIn keeps are appended and followed in the next round, so
            // the recursion ends once a round yields nothing new.
            List<IxAction> uniqueNewActions = triggeredOnLoadCaseActions.NotIn(actionsToApply).ToList();
            if (uniqueNewActions.Any())
            {
                actionsToApply.AddRange(uniqueNewActions);
                AddTriggeredActions(actionsToApply, uniqueNewActions);
            }
        }
        /// <summary>
        /// Applies the widget-changing functions of an expression action whose first argument is a
        /// widget path and whose second is a literal or a one-argument getter; any other function
        /// name or argument shape is ignored.
        /// </summary>
        private void ProcessExprAction(IxExprAction exprAction)
        {
            foreach (Expr expr in exprAction.Action.SubExpressions)
            {
                // Calls with fewer than two arguments lack a target and a value, so they are
                // skipped.
                if (expr is FCall fCall && fCall.ArgCount >= 2)
                {
                    List<Expr> args = new List<Expr>(fCall.Args);
                    DiagramObjectPathLiteral pathLiteral = args[0] as DiagramObjectPathLiteral;
                    if (pathLiteral != null)
                    {
                        DiagramObjectPath path = (DiagramObjectPath)pathLiteral.LiteralValue;
                        // dObj is null when the path does not resolve; each case below tests the
                        // type before using it.
                        DiagramObject dObj = exprAction.GetActualObject(path);

                        Expr arg2 = args[1];
                        if (arg2 is LiteralExpr || arg2 is FCall)
                        {
                            object argVal = GetArgumentValue(exprAction, arg2);
                            switch (fCall.FunctionName)
                            {
                                case "SetCheckState":

                                    // add in a swap state to any image boxes
                                    string strVal = argVal as string;
                                    // The type tests also reject a null dObj; a tree node is
                                    // styled through its vector shape.
                                    if (strVal != null && (dObj is TreeNodeObject || dObj is ImageBox || dObj is SelectionButton || dObj is VectorShape || dObj is TableCell))
                                    {
                                        TreeNodeObject tno = dObj as TreeNodeObject;
                                        if (tno != null)
                                        {
                                            dObj = tno.VectorShape;
                                        }

                                        // Only widgets that define a selected style are restyled.
                                        if (StyleFunctions.Any(dObj.IxStyles[IxStyleState.Selected]))
                                        {
                                            // Example: "toggle" on an unselected widget gives
                                            // Selected, on a selected one Default; "false" or any
                                            // other text gives Default.
                                            bool selected = strVal == "true" || (strVal == "toggle" && !dObj.Selected);
                                            dObj.SetStateStyle(selected ? IxStyleState.Selected : IxStyleState.Default);
                                        }
                                    }
                                    break;
                                case "SetSelectedOption":
                                    ListObject lo = dObj as ListObject;
                                    if (lo != null)
                                    {
                                        string s = argVal as string;
                                        if (s != null)
                                        {
                                            foreach (SelectObject so in lo.Options)
                                            {
                                                // Exactly the options whose TextValue equals s
                                                // become selected; when none matches, every option
                                                // ends up unselected.
                                                so.Selected = so.TextValue == s;
                                            }
                                        }
                                    }
                                    break;
                                case "SetWidgetFormText":
                                    PlainTextObject pto = dObj as PlainTextObject;
                                    if (pto != null && argVal is string)
                                    {
                                        // The text gets "[[PageName]]" filled in when the current
                                        // fragment is a Page.
                                        pto.Text = (string)PopulateKnownVariables(argVal);
                                    }
                                    break;
                                case "SetWidgetRichText":
                                    IHasText hasTextObj = dObj as IHasText;
                                    if (hasTextObj != null)
                                    {
                                        if (argVal is AxAttributedString)
                                        {
                                            hasTextObj.AttributedString = (AxAttributedString)PopulateKnownVariables(argVal);
                                        }
                                        else
                                        {
                                            // Values that are not strings, such as numbers or
                                            // booleans, are used in their string form. A null
                                            // argVal yields null Text.
                                            hasTextObj.Text = (string)PopulateKnownVariables(argVal?.ToString());
                                        }
                                    }
                                    break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Evaluates a second argument: a literal gives its value, a call with exactly one argument
        /// reads state from the widget its path names or turns a global variable into placeholder
        /// text, and anything else gives null.
        /// </summary>
        private object GetArgumentValue(IxExprAction exprAction, Expr expr)
        {
            object retVal = null;
            if (expr is LiteralExpr)
            {
                retVal = ((LiteralExpr)expr).LiteralValue;
            }
            else if (expr is FCall fCall && fCall.ArgCount == 1)
            {
                Expr arg1 = new List<Expr>(fCall.Args)[0];
                DiagramObjectPathLiteral pathLiteral = arg1 as DiagramObjectPathLiteral;
                if (pathLiteral != null)
                {
                    DiagramObjectPath path = (DiagramObjectPath)pathLiteral.LiteralValue;
                    DiagramObject dObj = exprAction.GetActualObject(path);
                    switch (fCall.FunctionName)
                    {
                        case "GetCheckState":
                            SelectionButton sb = dObj as SelectionButton;
                            if (sb != null)
                            {
                                // The result is a boxed bool, not text.
                                retVal = sb.Selected;
                            }
                            break;
                        case "GetDisabledState":
                            // A path that does not resolve leaves the value null.
                            if (dObj != null)
                            {
                                retVal = dObj.Disabled;
                            }
                            break;
                        case "GetSelectedOption":
                            ListObject lo = dObj as ListObject;
                            if (lo != null && lo.SelectedObjects.Any())
                            {
                                // Only the first selected option counts; with none selected the
                                // value stays null.
                                retVal = lo.SelectedObjects.First().TextValue;
                            }
                            break;
                        case "GetWidgetText":
                            IHasText textObj = dObj as IHasText;
                            if (textObj != null)
                            {
                                retVal = textObj.Text;
                            }
                            break;
                        case "GetWidgetValueLength":
                            ListObject listObj = dObj as ListObject;
                            SelectObject selectedObj = null;
                            // A list with a selected option measures that option's text, otherwise
                            // the widget's own text length is used and a widget without text gives
                            // null; a selected option "Apple" gives 5.
                            if (dObj is ListObject)
                            {
                                selectedObj = listObj.Options.FirstOrDefault(op => op.Selected);
                            }

                            if (selectedObj != null)
                            {
                                retVal = selectedObj.TextValue.Length;
                            }
                            else
                            {
                                retVal = (dObj as IHasText)?.Text.Length;
                            }
                            break;
                    }
                }
                else
                {
                    GlobalVariableLiteral globalVarLiteral = arg1 as GlobalVariableLiteral;
                    if (globalVarLiteral != null)
                    {
                        GlobalVariable glVar = (GlobalVariable)globalVarLiteral.LiteralValue;
                        if (glVar != null)
                        {
                            switch (fCall.FunctionName)
                            {
                                case "GetGlobalVariableValue":
                                    // The variable's value is not read; its name is wrapped, so a
                                    // variable named Total gives "[[Total]]".
                                    retVal = "[[" + glVar.Name + "]]";
                                    break;
                                case "GetGlobalVariableLength":
                                    // For the same variable this gives "[[length of Total]]".
                                    retVal = "[[length of " + glVar.Name + "]]";
                                    break;
                            }
                        }
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Fills "[[PageName]]" with the current fragment's name, but only when that fragment is a
        /// Page; for any other fragment, or a value that is neither a string nor an attributed
        /// string, the value comes back unchanged. Example: "Welcome to [[PageName]]" on a page
        /// named Home becomes "Welcome to Home".
        /// </summary>
        private object PopulateKnownVariables(object literalValue)
        {
            object retVal = literalValue;
            string s = literalValue as string;
            if (s != null)
            {
                if (_CurrentPageFragment is Page)
                {
                    retVal = s.Replace("[[PageName]]", _CurrentPageFragment.Name);
                }
            }
            else
            {
                AxAttributedString attrStr = literalValue as AxAttributedString;
                if (attrStr != null)
                {
                    if (_CurrentPageFragment is Page)
                    {
                        // The result of Replace is not used; the same attributed string object is
                        // returned below.
                        attrStr.Replace("[[PageName]]", _CurrentPageFragment.Name);
                    }
                    retVal = attrStr;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Walks every widget of the diagram, of each referenced master and of each dynamic panel
        /// state, and applies the selected or disabled style of image boxes and vector shapes whose
        /// flag is set and which define that style.
        /// </summary>
        private void PrepareSelectedAndDisabledWidgets(DocumentModel.Diagram diagram)
        {
            foreach (DiagramObject dObj in diagram.DiagramObjects)
            {
                if (dObj is ImageBox || dObj is VectorShape)
                {
                    if (dObj.Selected && StyleFunctions.Any(dObj.IxStyles[IxStyleState.Selected]))
                    {
                        dObj.SetStateStyle(IxStyleState.Selected);
                    }
                }
                // Runs after the selected check, so for a widget that is both selected and
                // disabled, SetStateStyle is called with Disabled last.
                if (dObj is ImageBox || dObj is VectorShape)
                {
                    if (dObj.Disabled && StyleFunctions.Any(dObj.IxStyles[IxStyleState.Disabled]))
                    {
                        dObj.SetStateStyle(IxStyleState.Disabled);
                    }
                }

                ReferenceDiagramObject rdo = dObj as ReferenceDiagramObject;
                if (rdo != null && !rdo.IsNullOrBadMaster)
                {
                    // A master placed several times is walked once per reference.
                    PrepareSelectedAndDisabledWidgets(rdo.ReferredPage.Diagram);
                }

                DynamicPanel dp = dObj as DynamicPanel;
                if (dp != null)
                {
                    foreach (PanelDiagram child in dp.PanelDiagrams)
                    {
                        PrepareSelectedAndDisabledWidgets(child);
                    }
                }
            }
        }

        /// <summary>
        /// Points each inline frame whose default target is a page at that page and prepares it,
        /// including frames inside referenced masters. Each framed page gets its own copy of
        /// alreadyPrepared, so only pages on the current chain of frames are skipped: if A frames B
        /// and B frames A, A is prepared with [A], B with [A, B], and B's frame back to A is not
        /// followed.
        /// </summary>
        private void PrepareInlineFrames(DocumentModel.Diagram d, GeneratorSpecOptions options, List<Guid> alreadyPrepared)
        {
            alreadyPrepared.Add(d.UniqueIdentifier);

            foreach (InlineFrame iFrame in d.ObjectsOfType<InlineFrame>(recurseIntoReferences: true))
            {
                IxTarget target = iFrame.DefaultTarget;
                if (target != null && target.TargetType == IxTargetType.Page)
                {
                    // The package is loaded by the target's package id; a null result skips the
                    // frame.
                    RPDiagramPackage package = (RPDiagramPackage)RPDocument.LoadPackage(new global::Quaratia.Document.RPPackageHandle(target.TargetPagePackageId));
                    if (package != null)
                    {
                        DocumentModel.Page page = package.GetObjectTypedAs<DocumentModel.Page>();
                        // PageForRender is set only for pages not already on the chain.
                        if (!alreadyPrepared.Contains(page.Diagram.UniqueIdentifier))
                        {
                            iFrame.PageForRender = page;
                            PrepareDiagram(page.Diagram, options, true, new List<Guid>(alreadyPrepared));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Like PrepareInlineFrames, but each frame's page comes from the link-frame actions that
        /// will run rather than from its default target.
        /// </summary>
        private void PrepareInlineFramesForActions(DocumentModel.Diagram d, IEnumerable<IxAction> actionsToApply, GeneratorSpecOptions options, ICollection<Guid> alreadyPrepared)
        {
            alreadyPrepared.Add(d.UniqueIdentifier);

            // Exact type match, so only IxLinkFrameAction instances themselves are kept.
            List<IxAction> frameActions = new List<IxAction>(SelectActionType(actionsToApply, typeof(IxLinkFrameAction)));
            foreach (InlineFrame iFrame in d.ObjectsOfType<InlineFrame>(recurseIntoReferences: true))
            {
                IxTarget target = null;
                // When several inner-frame actions name the same frame, the last one in list order
                // wins.
                foreach (IxLinkFrameAction frameAction in frameActions)
                {
                    if (frameAction.CurrentLinkType == LinkType.InnerFrame)
                    {
                        foreach (DiagramObjectPath path in frameAction.FrameToTarget.Keys)
                        {
                            if (path == iFrame)
                            {
                                target = frameAction.FrameToTarget[path];
                            }
                        }
                    }
                }
                if (target != null && target.TargetType == IxTargetType.Page)
                {
                    Guid packageId = target.TargetPagePackageId;
                    // A frame already showing the target package is left as it is, so that page is
                    // not loaded or prepared again.
                    if (iFrame.PageForRender == null || iFrame.PageForRender.PackageId != packageId)
                    {
                        DocumentModel.Page page = (DocumentModel.Page)RPDocument._File.LoadPackage(packageId, true, null, Guid.Empty, null);
                        if (page == null)
                        {
                            continue;
                        }

                        if (alreadyPrepared.Contains(page.Diagram.UniqueIdentifier))
                        {
                            return;
                        }

                        iFrame.PageForRender = page;
                        PrepareDiagram(page.Diagram, options, true, new List<Guid>(alreadyPrepared));
                    }
                }
            }
        }

        /// <summary>
        /// For each IxSetPanelStateAction, moves each chosen state to index 0 of its panel and
        /// makes the panel visible; the count test only returns early for an empty list.
        /// </summary>
        private static void PrepareDynamicPanelsForActions(DocumentModel.Diagram d, List<IxAction> actionsToApply)
        {
            if (actionsToApply.Count == 0)
            {
                return;
            }

            foreach (var action in actionsToApply)
            {
                if (action is IxSetPanelStateAction)
                {
                    IxSetPanelStateAction setPanelAction = action as IxSetPanelStateAction;
                    foreach (DiagramObjectPath path in setPanelAction.DiagramObjectPaths)
                    {
                        PanelDiagram pd = setPanelAction.GetState(path);
                        if (pd != null)
                        {
                            DynamicPanel parentPanel = pd.ParentPanel;

                            parentPanel.SetPanelDiagramIndex(pd.UniqueIdentifier, 0);
                            // The panel is shown even if it was hidden before.
                            parentPanel.PrototypeVisible = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Moves one widget for a move action, then moves by the same vector every widget locked to
        /// it through an OnMove action with MoveOnLockWithBehavior. alreadyMoved holds each path
        /// moved in this chain and keeps widgets locked to each other from moving twice. Example: a
        /// By move of (5, -3) shifts the widget by (5, -3) and gives each locked widget an instant,
        /// linear By move of "5" and "-3".
        /// </summary>
        private static void MoveWidget(IxAction action, DiagramObjectPath path, MoveWidgetInfo mInfo, List<DiagramObjectPath> alreadyMoved = null)
        {
            if (alreadyMoved == null)
            {
                alreadyMoved = new List<DiagramObjectPath>();
            }
            DiagramObject dObj = action.GetActualObject(path);
            if (dObj == null)
            {
                return;
            }
            // Other move types leave the widget in place and the vector at zero, but still mark it
            // moved and follow its locks.
            Point moveVector = Point.EMPTY;
            if (mInfo.MoveType == MoveBehavior.To)
            {
                // The RDO path is copied because MoveLocationinPageorPanel removes entries from
                // the list it receives.
                moveVector = MoveLocationinPageorPanel(dObj, new List<Guid>(path.RdoPath), path.Owner, mInfo.NoVarLocationOrDelta);
            }
            else if (mInfo.MoveType == MoveBehavior.By)
            {
                dObj.SetLocation(dObj.Location + mInfo.NoVarLocationOrDelta);
                moveVector = mInfo.NoVarLocationOrDelta;
            }
            // Marked before the locks are followed, so a lock back to this widget is not followed.
            alreadyMoved.Add(path);
            List <IxAction> triggeredActions = GetActionsToApply(dObj.IxMap, IxEventType.OnMove);
            if (triggeredActions == null)
            {
                return;
            }
            foreach (IxAction triggeredAction in triggeredActions)
            {
                IxMoveWidgetAction moveWidgetTriggered = triggeredAction as IxMoveWidgetAction;
                if (moveWidgetTriggered != null)
                {
                    foreach (KeyValuePair<DiagramObjectPath, MoveWidgetInfo> kvp in moveWidgetTriggered.PathsInfoMap)
                    {
                        // Lock targets that do not resolve are skipped.
                        if (moveWidgetTriggered.GetActualObject(kvp.Key) != null)
                        {
                            if (!alreadyMoved.Contains(kvp.Key) && kvp.Value.MoveType == MoveBehavior.MoveOnLockWithBehavior)
                            {
                                MoveWidget(moveWidgetTriggered, kvp.Key,
                                    new MoveWidgetInfo(kvp.Value.Owner)
                                    {
                                        XValue = new StringLiteral(moveWidgetTriggered.Owner, moveVector.X.ToString()),
                                        YValue = new StringLiteral(moveWidgetTriggered.Owner, moveVector.Y.ToString()),
                                        MoveType = MoveBehavior.By,
                                        Easing = AnimationEasing.Linear,
                                        Duration = 0
                                    }, alreadyMoved);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Moves a widget to a location given in the coordinates of the enclosing page or panel,
        /// even when the widget sits inside nested masters, and returns the shift applied to the
        /// widget, or Point.EMPTY when it was not placed. rdoPath lists the reference objects
        /// leading to the widget; entries are taken from its end, innermost first, until the walk
        /// reaches a SubDiagram or a diagram not owned by a Master.
        /// </summary>
        private static Point MoveLocationinPageorPanel(DiagramObject widget, List<Guid> rdoPath, PackageObject owner, Point location)
        {
            List<ReferenceDiagramObject> refDiagObjList = new List<ReferenceDiagramObject>();
            // rdoOffset starts at the widget's location and gains, per reference object, the gap
            // between its location and its bounds, giving the widget's position in the outer
            // diagram.
            Point rdoOffset = widget.Location;
            Diagram dia = widget.ParentDiagram;
            Point initialCompensation = new Point(0, 0);
            while (!(dia is SubDiagram)
                && (dia.Owner is Master
                && rdoPath.Count > 0))
            {
                Guid rdoID = rdoPath[rdoPath.Count-1];
                rdoPath.RemoveAt(rdoPath.Count-1);
                // The reference object is resolved with the remaining, shorter path, so the next
                // round looks one level further out.
                ReferenceDiagramObject rdo = new DiagramObjectPath(owner, rdoPath, null, rdoID).GetDiagramObjectFromPath(null) as ReferenceDiagramObject;
                if (rdo != null)
                {
                    refDiagObjList.Add(rdo);
                    dia = rdo.ParentDiagram;
                    var boundsLocation = rdo.Bounds.Location;
                    var newCompensation = new Point(0, 0);
                    // A background reference object becomes a normal one placed at its bounds; the
                    // distance it jumped is kept and subtracted from the next, outer reference
                    // object.
                    if (rdo.IsBackground)
                    {
                        newCompensation = rdo.Location - boundsLocation;
                        rdo.SetLocation(boundsLocation);
                        rdo.IsBackground = false;
                    }
                    rdo.SetLocation(rdo.Location - initialCompensation);
                    rdoOffset = rdoOffset + rdo.Location - rdo.Bounds.Location;
                    initialCompensation = newCompensation;
                }
                else
                {
                    // An entry that does not resolve to a reference object ends the move with no
                    // shift.
                    return Point.EMPTY;
                }
            }
            Point newRdoOffset = Point.EMPTY;
            // If the walk ends still inside a master, because rdoPath ran out, the widget is not
            // moved and Point.EMPTY is returned.
            if (dia is SubDiagram || dia.Owner is Page)
            {
                DiagramObject currentObj = widget;
                // Example with no masters: a widget at (10, 10) moved to (50, 20) gets offset (40,
                // 10), is placed at (50, 20), and (40, 10) is returned.
                Point offset = location - rdoOffset;
                newRdoOffset = offset;
                if (refDiagObjList.Count == 0)
                {
                    currentObj.SetLocation(currentObj.Location + offset);
                }
                ReferenceDiagramObject prevObj = null;
                // Moves the widget by offset, then each reference object from innermost outward by
                // how far its own bounds shifted when the object inside it was moved.
                while (refDiagObjList.Count > 0)
                {
                    prevObj = refDiagObjList[0];
                    refDiagObjList.RemoveAt(0);
                    Rect prevObjBounds = prevObj.Bounds;
                    currentObj.SetLocation(currentObj.Location + offset);
                    offset = prevObj.Bounds.Location - prevObjBounds.Location;
                    currentObj = prevObj;
                }
                if (prevObj != null)
                {
                    currentObj.SetLocation(currentObj.Location + offset);
                }
            }
            return newRdoOffset;
        }

        /// <summary>
        /// Modifies Panel objects in the Diagram Prior to Render to properly Render as if the given interactions were actually triggered
        /// </summary>
        public static IEnumerable<PreviousPanelState> AdjustPanelForInteractions(IxTreeMap itm)
        {
            // Null is returned whenever the map has no page-load event, node, running cases or
            // actions; otherwise the list holds one snapshot per changed panel per action, to be
            // restored in the order given.
            if (itm == null)
            {
                return null;
            }

            // Only the first OnPageLoad event in the map is used.
            IxEvent onLoadEvent = GetOnLoadEvent(itm);
            if (onLoadEvent == null)
            {
                return null;
            }

            Node onLoadNode = itm.GetNodeFromObject(onLoadEvent);
            if (onLoadNode == null)
            {
                return null;
            }

            // Gather the actions of the On Load event
            List<IxCase> noCondOrTrueCases = GetNoCondOrTrueCases(itm, onLoadEvent, onLoadNode);

            if (noCondOrTrueCases == null || noCondOrTrueCases.IsEmpty())
            {
                return null;
            }

            List<IxAction> noCondOrTrueActions = GetNoCondOrTrueActions(itm, noCondOrTrueCases);
            if (noCondOrTrueActions == null || noCondOrTrueActions.IsEmpty())
            {
                return null;
            }

            // Each group keeps only its exact action type; ApplyActions applies them in the order
            // fade, set state, move.
            IEnumerable<IxAction> setPnlActions = SelectActionType(noCondOrTrueActions, typeof(IxSetPanelStateAction));

            IEnumerable<IxAction> fadePnlActions = SelectActionType(noCondOrTrueActions, typeof(IxFadeWidgetAction));

            IEnumerable<IxAction> movePnlActions = SelectActionType(noCondOrTrueActions, typeof(IxMoveWidgetAction));

            // Go through all of the actions for the on load event and apply them to the diagram
            return ApplyActions(setPnlActions, fadePnlActions, movePnlActions);
        }

        /// <summary>
        /// Returns the actions of the cases that would run for eventType, or null when the map,
        /// event, node, cases or actions are missing or empty; callers test for null rather than
        /// for an empty list.
        /// </summary>
        private static List<IxAction> GetActionsToApply(IxTreeMap itm, IxEventType eventType)
        {
            if (itm == null)
            {
                return null;
            }

            IxEvent ev = itm.GetEvent(eventType);
            if (ev == null)
            {
                return null;
            }

            Node evNode = itm.GetNodeFromObject(ev);
            if (evNode == null)
            {
                return null;
            }

            // Gather the actions of the event
            List<IxCase> noCondOrTrueCases = GetNoCondOrTrueCases(itm, ev, evNode);

            if (noCondOrTrueCases == null || noCondOrTrueCases.IsEmpty())
            {
                return null;
            }

            List<IxAction> noCondOrTrueActions = GetNoCondOrTrueActions(itm, noCondOrTrueCases);
            if (noCondOrTrueActions == null || noCondOrTrueActions.IsEmpty())
            {
                return null;
            }

            return noCondOrTrueActions;
        }

        /// <summary>
        /// Concatenates the actions of each case in case order; if any case has a null action list,
        /// the whole result is null, even when other cases had actions.
        /// </summary>
        private static List<IxAction> GetNoCondOrTrueActions(IxTreeMap itm, List<IxCase> noCondOrTrueCases)
        {
            List<IxAction> noCondOrTrueActions = new List<IxAction>();
            foreach (IxCase rpCase in noCondOrTrueCases)
            {
                if (itm.GetActions(rpCase) == null)
                {
                    return null;
                }
                foreach (IxAction ia in itm.GetActions(rpCase))
                {
                    noCondOrTrueActions.Add(ia);
                }
            }
            return noCondOrTrueActions;
        }

        /// <summary>
        /// Picks the cases that run: without simulation only the first case of the event, with
        /// simulation every case NoConditionOrTrue accepts; null when there is no first case or
        /// GetCases gives null.
        /// </summary>
        private static List<IxCase> GetNoCondOrTrueCases(IxTreeMap itm, IxEvent onLoadEvent, Node onLoadNode)
        {
            List<IxCase> noCondOrTrueCases;
            if (!itm.IsAssociatedEventSimulating(onLoadNode))
            {
                // get the first onload case as this is what will happen in pencil
                IxCase onLoadCase = itm.GetCases(onLoadEvent).Cast<IxCase>().FirstOrDefault();
                if (onLoadCase == null)
                {
                    return null;
                }

                noCondOrTrueCases = onLoadCase.ToEnumList();
            }
            else
            {
                // get ALL cases that have no condition or a condition that evaluates to true
                IEnumerable<IxCase> onLoadCases = itm.GetCases(onLoadEvent);
                if (onLoadCases == null)
                {
                    return null;
                }

                noCondOrTrueCases = new List<IxCase>();
                noCondOrTrueCases.AddRange(onLoadCases.Cast<IxCase>().Where(rpCase => NoConditionOrTrue(rpCase, onLoadEvent, itm)));
            }
            return noCondOrTrueCases;
        }

        private static IxEvent GetOnLoadEvent(IxTreeMap itm)
        {
            // The first OnPageLoad event in GetEvents order is the one chosen.
            IEnumerable<IxEvent> onLoadEvents = itm.GetEvents().Where(ev => ev.EventType == IxEventType.OnPageLoad);
            if (onLoadEvents.Count() == 0)
            {
                return null;
            }

            return onLoadEvents.First();
        }

        /// <summary>
        /// Applies fades, then panel state changes, then moves, to dynamic panels only, saving a
        /// PreviousPanelState before each change; targets that are not dynamic panels are left
        /// alone.
        /// </summary>
        private static List<PreviousPanelState> ApplyActions(IEnumerable<IxAction> setPanelActions,
            IEnumerable<IxAction> fadePanelActions, IEnumerable<IxAction> movePanelActions)
        {
            List<PreviousPanelState> originalStates = new List<PreviousPanelState>();

            foreach (IxFadeWidgetAction fadeAction in fadePanelActions)
            {
                foreach (DiagramObjectPath path in fadeAction.DiagramObjectPaths)
                {
                    DiagramObject dObj = path.GetDiagramObjectFromPath(null);
                    if (dObj is DynamicPanel)
                    {
                        DynamicPanel dp = dObj as DynamicPanel;
                        // Save off current state so that it can be restored
                        originalStates.Add(new PreviousPanelState(dp));
                        FadeWidgetInfo fadeInfo = fadeAction.PathsInfoMap[path];
                        if (fadeInfo.FadeActionType == FadeActionType.Show)
                        {
                            dp.PrototypeVisible = true;
                        }
                        else if (fadeInfo.FadeActionType == FadeActionType.Hide)
                        {
                            dp.PrototypeVisible = false;
                        }
                        else
                        {
                            // Toggle flips the current visibility, which may already reflect an
                            // earlier fade in this loop.
                            dp.PrototypeVisible = !dp.PrototypeVisible;
                        }
                    }
                }
            }

            foreach (IxAction rpAction in setPanelActions)
            {
                IxSetPanelStateAction panelStateAction = (IxSetPanelStateAction)rpAction;
                foreach (DiagramObjectPath path in panelStateAction.DiagramObjectPaths)
                {
                    PanelDiagram state = panelStateAction.GetState(path);
                    if (state != null)
                    {
                        // Save off current state so that it can be restored
                        DynamicPanel dp = state.ParentPanel;
                        // Saved before the change, so Restore puts the panel states back. Fades
                        // above are saved before they change visibility.
                        originalStates.Add(new PreviousPanelState(dp));

                        // Moves the chosen state to index 0 of its panel.
                        dp.SetPanelDiagramIndex(state.UniqueIdentifier, 0);
                    }
                }
            }

            foreach (IxAction rpAction in movePanelActions)
            {
                foreach (KeyValuePair<DiagramObjectPath, MoveWidgetInfo> kvp in ((IxMoveWidgetAction)rpAction).PathsInfoMap)
                {
                    DynamicPanel dp = kvp.Key.GetDiagramObjectFromPath(null) as DynamicPanel;
                    if (dp != null)
                    {
                        // Save off current state so that it can be restored
                        originalStates.Add(new PreviousPanelState(dp));

                        // To places the panel at the location; any other move type adds it as a
                        // delta, so a panel at (100, 40) moved by (10, 0) ends at (110, 40).
                        if (kvp.Value.MoveType == MoveBehavior.To)
                        {
                            dp.SetLocation(kvp.Value.NoVarLocationOrDelta);
                        }
                        else
                        {
                            dp.SetLocation(dp.Location + kvp.Value.NoVarLocationOrDelta);
                        }
                    }
                }
            }

            // A panel with several actions is saved once per action; newest first, so restoring in
            // order puts back the state saved before its first action last.
            originalStates.Reverse();
            return originalStates;
        }

        /// <summary>
        /// Compares exact runtime types, so instances of subclasses of actionType are left out.
        /// </summary>
        private static IEnumerable<IxAction> SelectActionType(IEnumerable<IxAction> actions, Type actionType)
        {
            return actions.Where(a => actionType == a.GetType());
        }

        /// <summary>
        /// Accepts a case only when it has no condition and either starts a new If group or is the
        /// first child of its parent node; any case with a condition is rejected without being
        /// evaluated.
        /// </summary>
        private static bool NoConditionOrTrue(IxCase ic, IxEvent ie, IxTreeMap itm)
        {
            if (ic.Condition == null)
            {
                if (ic.IsNewIfGroup) // all cases in an If-Then group are TRUE
                {
                    return true;
                }

                if (itm.GetNodeFromObject(ic).IndexInParent == 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Snapshot of a dynamic panel's visibility, order of states and location at creation, so
        /// Restore can put the panel back after ApplyActions changes it.
        /// </summary>
        public class PreviousPanelState
        {
            private DynamicPanel _PrevDynamicPanelRef;
            private List<PanelState> _Panels;
            private Point _Location;
            /// <summary>
            /// previous Prototype visible value
            /// </summary>
            public bool Visible { get; private set; }

            public PreviousPanelState(DynamicPanel dp)
            {
                _PrevDynamicPanelRef = dp;
                Visible = dp.PrototypeVisible;
                // ToList copies the states into a new list, so later reordering of the panel does
                // not change the saved order.
                _Panels = _PrevDynamicPanelRef.PanelStates.ToList();
                _Location = dp.Location;
            }

            public DynamicPanel PrevDynamicPanelRef
            {
                get { return _PrevDynamicPanelRef; }
                // Assigning a panel retakes the whole snapshot from that panel at that moment.
                set
                {
                    _PrevDynamicPanelRef = value;
                    Visible = _PrevDynamicPanelRef.PrototypeVisible;
                    _Panels = _PrevDynamicPanelRef.PanelStates.ToList();
                    _Location = _PrevDynamicPanelRef.Location;
                }
            }

            /// <summary>
            /// Removes the saved states and adds them back in saved order, so the panel's state
            /// order, visibility and location match the snapshot.
            /// </summary>
            public void Restore()
            {
                _PrevDynamicPanelRef.PrototypeVisible = Visible;
                _PrevDynamicPanelRef.RemovePanelStates(_Panels);
                foreach (PanelState p in _Panels)
                {
                    _PrevDynamicPanelRef.AddPanelState(p);
                }
                _PrevDynamicPanelRef.SetLocation(_Location);
            }
        }
    }
}
