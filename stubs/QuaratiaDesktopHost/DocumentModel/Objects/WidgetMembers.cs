// Stand-in for the desktop application's widget types (not in this repository): the constructors
// and members the vector-scene converter (023) uses to build widgets and read them back. Vector
// shapes keep their outline as loops of bezier points in the unit box of their rect.
using System;
using System.Collections.Generic;
using System.Linq;
using Quaratia.DocumentModel.Interaction;
using Quaratia.Linq;
using Quaratia.Platform;
using Quaratia.Platform.Drawing;
using Quaratia.Platform.ObjectPersistanceContext;

namespace Quaratia.DocumentModel.Objects
{
    public partial class VectorShape
    {
        private List<List<AxBezierPoint>> _ControlPoints;

        public VectorShape()
        {
        }

        public VectorShape(PersistableObject owner, Shape shape, string text, bool backUpIfNecessary = false)
        {
            Owner = PackageOf(owner);
            Shape = shape;
            if (!string.IsNullOrEmpty(text))
                AttributedString = new AxAttributedString(text);
        }

        public Shape Shape { get; set; }

        public bool AutoFitHeight { get; set; }

        public HashedImageRef Image => Chain.Image;

        public ArrowPair LineEnds
        {
            get { return new ArrowPair(Chain.LineEnds.First, Chain.LineEnds.Second); }
            set { Chain.LineEnds = new ArrowStylePair(value.First, value.Second); }
        }

        /// <summary>Maps the unit box of the control points onto the page.</summary>
        public IRect SizingRect => RotatableRect.GetIrect(Rect, Rotation);

        public void SetControlPoints(List<List<AxBezierPoint>> controlPoints)
        {
            _ControlPoints = controlPoints.Select(loop => loop.ToList()).ToList();
        }

        /// <summary>
        /// The outline's loops in the unit box, for the given adaptive view (the stand-in keeps one
        /// outline for all views). Stock shapes without points of their own give their outline.
        /// </summary>
        public List<List<AxBezierPoint>> MultipleControlPoints(int view = 0)
        {
            return (_ControlPoints ?? StockOutline()).Select(loop => loop.ToList()).ToList();
        }

        public List<List<AxBezierPoint>> CurrentControlPoints() => MultipleControlPoints();

        public IEnumerable<List<AxBezierPoint>> WorldPoints(IRect rect)
        {
            var matrix = rect.Matrix;
            return MultipleControlPoints().Select(loop => loop.Select(p => p.MapBezierFunc(q => matrix * q)).ToList());
        }

        /// <summary>Takes loops in page coordinates: the rect becomes their bounds.</summary>
        public void SetLocSizeAndControlPoints(List<List<AxBezierPoint>> worldPoints)
        {
            var all = worldPoints.SelectMany(loop => loop.SelectMany(p => new[] { p.PathPoint, p.LowerHandle, p.HigherHandle })).Where(p => !p.IsInvalid).ToList();
            if (all.Count == 0)
            {
                _ControlPoints = new List<List<AxBezierPoint>>();
                return;
            }
            double left = all.Min(p => p.X), top = all.Min(p => p.Y);
            double width = all.Max(p => p.X) - left, height = all.Max(p => p.Y) - top;
            SetRect(new Rect(left, top, width, height));
            AxFunc<Point, Point> toUnitBox = p => new Point(width == 0 ? 0 : (p.X - left) / width, height == 0 ? 0 : (p.Y - top) / height);
            _ControlPoints = worldPoints.Select(loop => loop.Select(p => p.MapBezierFunc(toUnitBox)).ToList()).ToList();
        }

        private List<List<AxBezierPoint>> StockOutline()
        {
            if (Shape == Shape.Ellipse)
            {
                // Four quarter arcs; k places the handles of a circle drawn with cubic beziers.
                double k = 0.5 * 4.0 / 3 * (Math.Sqrt(2) - 1);
                return new List<List<AxBezierPoint>>
                {
                    new List<AxBezierPoint>
                    {
                        new AxBezierPoint(new Point(0.5, 0), new Point(0.5 - k, 0), new Point(0.5 + k, 0), true),
                        new AxBezierPoint(new Point(1, 0.5), new Point(1, 0.5 - k), new Point(1, 0.5 + k), true),
                        new AxBezierPoint(new Point(0.5, 1), new Point(0.5 + k, 1), new Point(0.5 - k, 1), true),
                        new AxBezierPoint(new Point(0, 0.5), new Point(0, 0.5 + k), new Point(0, 0.5 - k), true),
                    }
                };
            }
            if (Shape.Vector())
                return new List<List<AxBezierPoint>>();
            return new List<List<AxBezierPoint>>
            {
                new[] { new Point(0, 0), new Point(1, 0), new Point(1, 1), new Point(0, 1) }.Select(p => new AxBezierPoint(p, true)).ToList()
            };
        }
    }

    public partial class Layer
    {
        public Layer()
        {
        }

        public Layer(PersistableObject owner)
        {
            Owner = PackageOf(owner);
        }

        public void Add(DiagramObject diagramObject)
        {
            DiagramObjects.Add(diagramObject);
        }

        public void Add(IEnumerable<DiagramObject> diagramObjects)
        {
            foreach (var diagramObject in diagramObjects)
                Add(diagramObject);
        }

        /// <summary>Moves the layer's objects along, except those in others that move by themselves.</summary>
        public override void Move(Point offset, IEnumerable<DiagramObject> others)
        {
            base.Move(offset, others);
            foreach (var child in DiagramObjects.Except(others ?? new DiagramObject[0]))
                child.Move(offset, others);
        }
    }

    public partial class PanelState : PersistableObject
    {
        public Diagram Diagram => PanelDiagram;

        public string Name => PanelDiagram.Name;

        public WidgetStyleChain Chain => PanelDiagram.Chain;

        /// <summary>The package a state made during a conversion counts as its owner.</summary>
        public PackageObject ConversionRootOwner { get; set; }
    }

    public partial class DynamicPanel
    {
        public DynamicPanel()
        {
        }

        public DynamicPanel(PersistableObject owner)
        {
            Owner = PackageOf(owner);
            GetPanelStateAtIndex(0);
        }

        public bool FitToContent { get; set; }

        /// <summary>The objects of all states.</summary>
        public IEnumerable<DiagramObject> DiagramObjects => PanelDiagrams.SelectMany(d => d.DiagramObjects);

        /// <summary>The state at index, adding empty states up to it where there are fewer.</summary>
        public PanelState GetPanelStateAtIndex(int index)
        {
            while (PanelStates.Count <= index)
                AddPanelState(new PanelState { PanelDiagram = new PanelDiagram(Owner) { Name = "State" + (PanelStates.Count + 1) } });
            return PanelStates[index];
        }
    }

    public partial class ImageBox
    {
        public ImageBox()
        {
        }

        public ImageBox(PersistableObject owner)
        {
            Owner = PackageOf(owner);
        }

        public bool FitToImage { get; set; }
    }

    public partial class InlineFrame
    {
        public InlineFrame()
        {
        }

        public InlineFrame(PersistableObject owner)
        {
            Owner = PackageOf(owner);
        }

        public FramePreview Preview { get; set; }
    }

    public partial class Connector
    {
        public Connector()
        {
        }

        public Connector(PersistableObject owner)
        {
            Owner = PackageOf(owner);
        }

        public ConnectorType ConnType { get; set; }
        public Guid StartConnectorName { get; set; }
        public Guid EndConnectorName { get; set; }

        public ArrowPair LineEnds
        {
            get { return new ArrowPair(Chain.LineEnds.First, Chain.LineEnds.Second); }
            set { Chain.LineEnds = new ArrowStylePair(value.First, value.Second); }
        }
    }

    public partial class Screenshot
    {
        public HashedImageRef Image { get; set; } = HashedImageRef.EMPTY_IMAGE;
    }

    public partial class SelectionButton
    {
        public double ButtonSize { get; set; } = 12;
        public bool AlignRight { get; set; }
    }

    public partial class MenuObject
    {
        public Table ContainedTable => DiagramObjects.OfType<Table>().FirstOrDefault();
    }

    public partial class ReferenceDiagramObject
    {
        public Dictionary<DiagramObjectPath, ObjectOverride> ObjectOverrides { get; } = new Dictionary<DiagramObjectPath, ObjectOverride>(DiagramObjectPath.EqualityComparer);
    }

    /// <summary>What a master instance shows instead of one of the master's objects.</summary>
    public partial class ObjectOverride
    {
        public string Text { get; set; }
        public HashedImageRef Image { get; set; }

        public bool HasText => Text != null;
        public bool HasImage => Image != null;
    }

    public partial class Repeater
    {
        public RepeaterDataSet Data { get; } = new RepeaterDataSet();
        public bool Vertical { get; set; } = true;
        /// <summary>Items per row (or column); 0 means no wrapping.</summary>
        public int Wrap { get; set; }
        public double HorizontalSpacing { get; set; }
        public double VerticalSpacing { get; set; }
        public Point PaddingLocation => new Point(PaddingLeft, PaddingTop);
        public Fill RepeaterBackColor { get; set; } = new SolidFill(AxColor.Transparent);
        public Fill BorderColor { get; set; } = new SolidFill(AxColor.Black);
        public Fill BackColor { get; set; } = new SolidFill(AxColor.White);
        public Fill AltColor { get; set; } = new SolidFill(AxColor.White);
        public bool HasAltColor { get; set; }
    }

    /// <summary>The repeater's rows of cells, with the columns that fill widgets of the item.</summary>
    public partial class RepeaterDataSet
    {
        public List<RepeaterColumn> Columns { get; } = new List<RepeaterColumn>();
        public List<List<RepeaterCell>> Rows { get; } = new List<List<RepeaterCell>>();

        public int RowCount() => Rows.Count;

        public RepeaterCell GetData(int row, int column) => column < Rows[row].Count ? Rows[row][column] : new RepeaterCell();
    }

    public partial class RepeaterColumn
    {
        public string Name { get; set; }
        /// <summary>The widget of the item this column fills, or null.</summary>
        public DiagramObjectPath LinkedWidgetPath { get; set; }
        public bool IsLinked => LinkedWidgetPath != null;
    }

    public partial class RepeaterCell
    {
        public string Text { get; set; }
        public HashedImageRef Image { get; set; }

        public bool IsNullOrEmptyText() => string.IsNullOrEmpty(Text) && (Image == null || Image.IsEmpty());
        public string GetText() => Text;
        public HashedImageRef GetImage() => Image ?? HashedImageRef.EMPTY_IMAGE;
    }
}

namespace Quaratia.DocumentModel
{
    public partial class Diagram
    {
        public PackageObject RootOwner => Owner;

        public string Name => (this as PanelDiagram)?.Name ?? (this as RepeatableDiagram)?.Name;

        /// <summary>The objects not grouped in one of the diagram's layers.</summary>
        public List<DiagramObject> RootLayerObjects()
        {
            var grouped = new HashSet<DiagramObject>(DiagramObjects.OfType<Objects.Layer>().SelectMany(l => l.DiagramObjects));
            return DiagramObjects.Where(o => !grouped.Contains(o)).ToList();
        }
    }

    public partial class PanelDiagram
    {
        public WidgetStyleChain Chain { get; } = new WidgetStyleChain();

        public Fill Fill => Chain.Fill;

        public Rect FullBoundsInDiagram() => Bounds;

        public Point OffsetToEditorDiagram(PersistableObject relativeTo, bool includeScroll) => ParentPanel?.LocationInEditorDiagram ?? Point.EMPTY;

        public Rect PanelBoundingRectInDiagram() => ParentPanel?.BoundingRectInEditor ?? Bounds;
    }
}

namespace Quaratia.DocumentModel.Interaction
{
    public partial class IxTarget
    {
        public IxTarget()
        {
        }

        public IxTarget(PersistableObject owner)
        {
        }

        public string HyperlinkDisplay => Hyperlink;
    }
}

namespace Quaratia.Platform.Drawing
{
    /// <summary>A widget's image is an image reference; the two convert into each other.</summary>
    public partial class AxImage
    {
        private HashedImageRef _ImageRef;

        public bool IsEmpty() => _ImageRef == null || _ImageRef.IsEmpty();

        public static implicit operator AxImage(HashedImageRef imageRef)
        {
            return imageRef == null ? null : new AxImage { _ImageRef = imageRef, ImageFileExtension = imageRef.ImageFileExtension };
        }

        public static implicit operator HashedImageRef(AxImage image)
        {
            return image?._ImageRef ?? HashedImageRef.EMPTY_IMAGE;
        }
    }
}
