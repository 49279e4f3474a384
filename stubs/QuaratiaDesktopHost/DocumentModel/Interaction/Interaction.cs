// Stand-in for the desktop application's interaction model (not in this repository): an object's
// interaction tree of events, cases and actions, the actions the document API inspects, and an
// evaluator that runs cases against a diagram (show/hide, move and panel-state actions).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Quaratia.Constants;
using Quaratia.DocumentModel.Expressions;
using Quaratia.DocumentModel.Interaction;
using Quaratia.DocumentModel.Objects;
using Quaratia.Platform.Drawing;
using Quaratia.Platform.ObjectPersistanceContext;
using Quaratia.Utils;

namespace Quaratia.Constants
{
    public static partial class IxEventTypeFunctions
    {
        public static bool IsHidden(this IxEventType type) => type == IxEventType.None;
    }
}

namespace Quaratia.DocumentModel
{
    /// <summary>Events at the top, their cases below them, each case's actions below it.</summary>
    public partial class IxTreeMap : TreeMap
    {
        public IxTreeMap(PersistableObject holder)
        {
            Holder = holder;
        }

        public PersistableObject Holder { get; }

        public PackageObject Owner => Holder as PackageObject ?? (Holder as DiagramObject)?.Owner;

        public override Node AddNode(Node parent, object value)
        {
            if (value is IxTreeItem item)
                item.Map = this;
            return base.AddNode(parent, value);
        }

        private IEnumerable<T> ChildrenOf<T>(object value) where T : class
        {
            var node = value == null ? Tree : GetNodeFromObject(value);
            return node == null ? Enumerable.Empty<T>() : node.Children.Select(n => GetObjectFromNode(n) as T).Where(v => v != null);
        }

        public IEnumerable<IxEvent> GetEvents() => ChildrenOf<IxEvent>(null);

        public IxEvent GetEvent(IxEventType type) => GetEvents().FirstOrDefault(e => e.EventType == type);

        public IEnumerable<IxCase> GetCases(IxEvent e) => ChildrenOf<IxCase>(e);

        public IEnumerable<IxAction> GetActions(IxCase c) => ChildrenOf<IxAction>(c);

        public bool IsAssociatedEventSimulating(Node eventNode) => (GetObjectFromNode(eventNode) as IxEvent)?.Simulating ?? false;

        public string GetFullEventDescription(IxEvent e) => e.EventTypeDescription + ": " + string.Join("; ", GetCases(e).Select(c => c.Description));

        public string GetFullTreeMapDescription() => string.Join(Environment.NewLine, GetEvents().Select(GetFullEventDescription));
    }
}

namespace Quaratia.DocumentModel.Interaction
{
    public partial class IxTreeItem : PersistableObject
    {
        public IxTreeMap Map { get; internal set; }
    }

    public partial class IxEvent : IxTreeItem
    {
        public IxEventType EventType { get; set; }

        public bool Simulating { get; set; }

        public string EventTypeDescription => EventType.ToString();

        public IEnumerable<IxCase> GetCases() => Map.GetCases(this);
    }

    public partial class IxCase : IxTreeItem
    {
        public string Description { get; set; }

        public object Condition { get; set; }

        public bool IsNewIfGroup { get; set; }

        public IEnumerable<IxAction> GetActions() => Map.GetActions(this);
    }

    public partial class IxAction : IxTreeItem
    {
        public virtual string TypeName => "Quaratia:" + GetType().Name;

        public PackageObject Owner => Map?.Owner;

        public DiagramObject GetActualObject(DiagramObjectPath path) => path.GetDiagramObjectFromPath(null);

        /// <summary>What the action does to the diagram when the evaluator runs it.</summary>
        internal virtual void Run(IxEvaluator evaluator) { }
    }

    public partial class IxTarget : PersistableObject
    {
        public IxTargetType TargetType { get; set; }

        public Guid TargetPagePackageId { get; set; }

        public string Hyperlink { get; set; }
    }

    public partial class FadeWidgetInfo
    {
        public FadeActionType FadeActionType { get; set; }
    }

    public partial class MoveWidgetInfo
    {
        public MoveWidgetInfo(PackageObject owner)
        {
            Owner = owner;
        }

        public PackageObject Owner { get; }
        public MoveBehavior MoveType { get; set; }
        public Expr XValue { get; set; }
        public Expr YValue { get; set; }
        public AnimationEasing Easing { get; set; }
        public int Duration { get; set; }

        /// <summary>The target or offset when both values are plain numbers.</summary>
        public Point NoVarLocationOrDelta => new Point(NumberOf(XValue), NumberOf(YValue));

        private static double NumberOf(Expr e) => double.TryParse((e as LiteralExpr)?.LiteralValue?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
    }

    public partial class IxFadeWidgetAction : IxAction
    {
        public Dictionary<DiagramObjectPath, FadeWidgetInfo> PathsInfoMap { get; } = new Dictionary<DiagramObjectPath, FadeWidgetInfo>(DiagramObjectPath.EqualityComparer);

        public IEnumerable<DiagramObjectPath> DiagramObjectPaths => PathsInfoMap.Keys;

        internal override void Run(IxEvaluator evaluator)
        {
            foreach (var p in PathsInfoMap)
            {
                var obj = GetActualObject(p.Key);
                if (obj != null)
                    obj.PrototypeVisible = p.Value.FadeActionType == FadeActionType.Show || (p.Value.FadeActionType == FadeActionType.Toggle && !obj.PrototypeVisible);
            }
        }
    }

    public partial class IxMoveWidgetAction : IxAction
    {
        public Dictionary<DiagramObjectPath, MoveWidgetInfo> PathsInfoMap { get; } = new Dictionary<DiagramObjectPath, MoveWidgetInfo>(DiagramObjectPath.EqualityComparer);

        public IEnumerable<DiagramObjectPath> DiagramObjectPaths => PathsInfoMap.Keys;

        internal override void Run(IxEvaluator evaluator)
        {
            foreach (var p in PathsInfoMap)
            {
                var obj = GetActualObject(p.Key);
                if (obj != null)
                    obj.SetLocation(p.Value.MoveType == MoveBehavior.To ? p.Value.NoVarLocationOrDelta : obj.Location + p.Value.NoVarLocationOrDelta);
            }
        }
    }

    public partial class IxSetPanelStateAction : IxAction
    {
        public Dictionary<DiagramObjectPath, PanelDiagram> PathsToStates { get; } = new Dictionary<DiagramObjectPath, PanelDiagram>(DiagramObjectPath.EqualityComparer);

        public IEnumerable<DiagramObjectPath> DiagramObjectPaths => PathsToStates.Keys;

        public PanelDiagram GetState(DiagramObjectPath path) => PathsToStates.TryGetValue(path, out var pd) ? pd : null;

        internal override void Run(IxEvaluator evaluator)
        {
            foreach (var state in PathsToStates.Values)
                state.ParentPanel?.SetPanelDiagramIndex(state.UniqueIdentifier, 0);
        }
    }

    public partial class IxSetFocusOnWidgetAction : IxAction
    {
        public List<DiagramObjectPath> DiagramObjectPaths { get; } = new List<DiagramObjectPath>();
    }

    public partial class IxLinkFrameAction : IxAction
    {
        public LinkType CurrentLinkType { get; set; }

        public Dictionary<DiagramObjectPath, IxTarget> FrameToTarget { get; } = new Dictionary<DiagramObjectPath, IxTarget>(DiagramObjectPath.EqualityComparer);
    }

    public partial class IxExprAction : IxAction
    {
        public Expr Action { get; set; }
    }

    /// <summary>
    /// Runs cases against the diagrams of one evaluation: in each If group the first case without a
    /// condition runs its actions. Item ids pushed for repeaters and masters form the current scope.
    /// </summary>
    public partial class IxEvaluator
    {
        private readonly Stack<Tuple<DiagramObject, int?>> _Scope = new Stack<Tuple<DiagramObject, int?>>();

        public bool _HackStoreOriginalText;

        public Diagram TopDiagram { get; private set; }

        public void EvaluateDiagram(Diagram diagram, IEnumerable<IxCase> cases, Repeater repeater, int itemId, int rootKey, bool suppressFire, bool suppressOverride, bool allowAdaptiveUpdate, Screenshot screenshot, bool initHiddenMaster, bool handleRefresh)
        {
            if (TopDiagram == null)
                TopDiagram = diagram;
            if (cases != null && !suppressFire)
                EvalCases(cases, null);
        }

        public void EvalCases(IEnumerable<IxCase> cases, DiagramObject currThis)
        {
            var groupDone = false;
            var first = true;
            foreach (var c in cases)
            {
                if (c.IsNewIfGroup || first)
                    groupDone = false;
                first = false;
                if (groupDone || c.Condition != null)
                    continue;
                foreach (var action in c.GetActions())
                    action.Run(this);
                groupDone = true;
            }
        }

        public IDisposable PushId(DiagramObject obj, int? itemId)
        {
            _Scope.Push(Tuple.Create(obj, itemId));
            return new Trapper(new AxAction(() => _Scope.Pop()));
        }

        public void Finish()
        {
            _Scope.Clear();
        }

        /// <summary>Repeaters an action refreshes; the stand-in's actions refresh none.</summary>
        public static IEnumerable<DiagramObjectPath> GetRefreshes(IxAction action) => new DiagramObjectPath[0];

        public IEnumerable<int> GetOrderedIds(Repeater repeater) => Enumerable.Range(1, repeater.ItemCount);

        public void SetDisplayStyles(Diagram diagram)
        {
            if (diagram == null)
                return;
            foreach (var obj in diagram.ObjectsOfType<DiagramObject>(false, true, true))
                obj.SetStateStyle(obj.Disabled ? IxStyleState.Disabled : obj.Selected ? IxStyleState.Selected : IxStyleState.Default);
        }
    }
}
