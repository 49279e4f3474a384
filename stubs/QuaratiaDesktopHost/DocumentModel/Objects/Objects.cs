// Stand-in for the desktop application's widget types (not in this repository): each keeps the
// state the document API reads from it; containers keep their child objects.
using System;
using System.Collections.Generic;
using System.Linq;
using Quaratia.DocumentModel.Interaction;
using Quaratia.Platform;
using Quaratia.Platform.Drawing;
using Quaratia.Platform.ObjectPersistanceContext;

namespace Quaratia.DocumentModel.Objects
{
    public partial class PlainTextObject : DiagramObject, IHasText
    {
        public new string Text { get; set; } = "";
    }

    public partial class TextRectObject : DiagramObject, IHasText
    {
        public new string Text { get; set; } = "";
    }

    public partial class VectorShape : TextRectObject
    {
    }

    public partial class RichTextPanel : TextRectObject
    {
    }

    public partial class TableCell : TextRectObject
    {
    }

    public partial class ImageBox : TextRectObject
    {
        public AxImage Image { get; set; } = new AxImage();

        public IImage DisplayImage => (IxStyles[CurrentStyleState].ImageProp.Value ?? Image).DisplayImage;
    }

    public partial class Button : PlainTextObject
    {
    }

    public partial class SelectionButton : TextRectObject
    {
    }

    public partial class Checkbox : SelectionButton
    {
    }

    public partial class RadioButton : SelectionButton
    {
        public string RadioGroup { get; set; }
    }

    public partial class TextBox : PlainTextObject
    {
        public int MaxLength { get; set; }
        public bool MaskText { get; set; }
        public bool ReadOnly { get; set; }
    }

    public partial class TextArea : PlainTextObject
    {
        public bool ReadOnly { get; set; }
    }

    public partial class SelectObject : PersistableObject
    {
        public string TextValue { get; set; }
        public bool Selected { get; set; }
    }

    public partial class ListObject : DiagramObject
    {
        public List<SelectObject> Options { get; } = new List<SelectObject>();

        public IEnumerable<SelectObject> SelectedObjects => Options.Where(o => o.Selected);
    }

    public partial class ComboBox : ListObject
    {
    }

    public partial class ListBox : ListObject
    {
        public bool Multiple { get; set; }
    }

    public partial class InlineLink : DiagramObject
    {
        public new string Text { get; set; }
    }

    public partial class ImageMapRegion : DiagramObject
    {
    }

    public partial class Screenshot : DiagramObject
    {
    }

    public partial class InlineFrame : DiagramObject
    {
        public IxTarget DefaultTarget { get; set; }

        public Page PageForRender { get; set; }
    }

    public partial class Connector : DiagramObject
    {
        public DiagramObject StartObj { get; set; }
        public DiagramObject EndObj { get; set; }
        public Point StartPoint { get; set; }
        public Point EndPoint { get; set; }
        public List<Point> SegmentPoints { get; } = new List<Point>();

        public IEnumerable<Point> GetSegmentPoints() => SegmentPoints;

        public override Rect BoundingRect => new[] { StartPoint, EndPoint }.Concat(SegmentPoints).Select(p => new Rect(p, Size.EMPTY)).BoundingRect();
    }

    public partial class Layer : DiagramObject, IDiagramObjectContainer
    {
        private DiagramObjectCollection _DiagramObjects;

        public DiagramObjectCollection DiagramObjects => _DiagramObjects ?? (_DiagramObjects = new DiagramObjectCollection(this));
    }

    public partial class Table : DiagramObject, IDiagramObjectContainer
    {
        private DiagramObjectCollection _DiagramObjects;

        /// <summary>The cells, row by row.</summary>
        public DiagramObjectCollection DiagramObjects => _DiagramObjects ?? (_DiagramObjects = new DiagramObjectCollection(this));

        public List<double> RowHeights { get; } = new List<double>();
        public List<double> ColumnWidths { get; } = new List<double>();

        public int Rows => RowHeights.Count;
        public int Columns => ColumnWidths.Count;

        public TableCell GetTableCell(int row, int column) => (TableCell)DiagramObjects[row * Columns + column];
    }

    public partial class MenuObject : DiagramObject, IDiagramObjectContainer
    {
        private DiagramObjectCollection _DiagramObjects;

        public DiagramObjectCollection DiagramObjects => _DiagramObjects ?? (_DiagramObjects = new DiagramObjectCollection(this));

        public MenuOrientation Orientation { get; set; }

        /// <summary>Sub menus by the id of the cell that opens them.</summary>
        public Dictionary<Guid, MenuObject> CellSubMenus { get; } = new Dictionary<Guid, MenuObject>();

        public IEnumerable<MenuObject> SubMenuObjects => CellSubMenus.Values;

        public MenuObject GetSubMenuObject(TableCell cell) => CellSubMenus.TryGetValue(cell.UniqueIdentifier, out var m) ? m : null;
    }

    public partial class MenuOrientation
    {
        public bool IsVertical { get; set; }

        public bool Vertical() => IsVertical;
    }

    public partial class TreeNodeObject : DiagramObject, IDiagramObjectContainer
    {
        private DiagramObjectCollection _DiagramObjects;

        public DiagramObjectCollection DiagramObjects => _DiagramObjects ?? (_DiagramObjects = new DiagramObjectCollection(this));

        public bool IsTreeRoot => !(Parent is TreeNodeObject);

        public bool IsExpanded { get; set; }

        public IEnumerable<TreeNodeObject> ChildNodes => DiagramObjects.OfType<TreeNodeObject>();

        public VectorShape VectorShape => DiagramObjects.OfType<VectorShape>().FirstOrDefault();

        public void ExpandAllChildren()
        {
            IsExpanded = true;
            foreach (var child in ChildNodes)
                child.ExpandAllChildren();
        }
    }

    public partial class ReferenceDiagramObject : DiagramObject
    {
        public Guid ReferredMasterId { get; set; }

        public Master ReferredMaster => Owner?.ParentDocument?.File?.LoadPackage(ReferredMasterId, true, null, Guid.Empty, null) as Master;

        public PageFragment ReferredPage => ReferredMaster;

        public bool IsNullOrBadMaster => ReferredMaster == null;

        public Diagram Diagram => ReferredMaster?.Diagram;

        public bool IsBackground { get; set; }

        public Rect Bounds => Rect;
    }

    public partial class PanelState
    {
        public PanelDiagram PanelDiagram { get; set; }
    }

    public partial class DynamicPanel : DiagramObject
    {
        public List<PanelState> PanelStates { get; } = new List<PanelState>();

        public IEnumerable<PanelDiagram> PanelDiagrams => PanelStates.Select(s => s.PanelDiagram);

        public void AddPanelState(PanelState state)
        {
            state.PanelDiagram.ParentPanel = this;
            PanelStates.Add(state);
        }

        public void RemovePanelStates(IEnumerable<PanelState> states)
        {
            foreach (var s in states.ToList())
                PanelStates.Remove(s);
        }

        /// <summary>Moves the state whose diagram has the id to the index; index 0 is the one shown.</summary>
        public void SetPanelDiagramIndex(Guid diagramId, int index)
        {
            var state = PanelStates.FirstOrDefault(s => s.PanelDiagram.UniqueIdentifier == diagramId);
            if (state == null)
                return;
            PanelStates.Remove(state);
            PanelStates.Insert(index, state);
        }

        public override void Render(DiagramRenderingContext ctx)
        {
            base.Render(ctx);
            if (!PrototypeVisible || PanelStates.Count == 0)
                return;
            var g = ctx.Graphics;
            var saved = g.Save();
            g.TranslateTransform(Rect.X, Rect.Y);
            foreach (var child in PanelStates[0].PanelDiagram.DiagramObjects)
                child.Render(ctx);
            g.Restore(saved);
        }
    }

    public partial class Repeater : DiagramObject
    {
        private RepeatableDiagram _BaseDiagram;

        public RepeatableDiagram BaseDiagram => _BaseDiagram ?? (_BaseDiagram = new RepeatableDiagram(Owner) { Name = Name });

        public int ItemCount { get; set; } = 1;

        public bool ShouldCache { get; set; }

        public bool EnableOverride { get; private set; }

        public Dictionary<string, object> Overrides { get; } = new Dictionary<string, object>();

        /// <summary>Holds the repeater in its base-diagram state until disposed.</summary>
        public IDisposable TrapEnableOverride()
        {
            EnableOverride = true;
            return new Quaratia.Utils.Trapper(new Quaratia.Utils.AxAction(() => EnableOverride = false));
        }

        public void ResetOverrides()
        {
            Overrides.Clear();
        }

        /// <summary>Item rectangles stacked downwards, one base-diagram height apart.</summary>
        public List<Rect> GetItemRects(bool recalculate, IxEvaluator evaluator, bool includeHidden)
        {
            var item = BaseDiagram.Bounds;
            return Enumerable.Range(0, ItemCount).Select(i => new Rect(Rect.X, Rect.Y + i * item.Height, item.Width, item.Height)).ToList();
        }
    }

    public static partial class RepeaterFunctions
    {
        public static void SetShouldCache(Diagram diagram, bool shouldCache)
        {
            foreach (var r in diagram.ObjectsOfType<Repeater>(false, true, true))
                r.ShouldCache = shouldCache;
        }
    }
}
