/*
 * Wraps one diagram model object as a public widget and exposes its tree, geometry, annotations,
 * style and screenshots. Construction is recursive: the constructor calls PopulateWidgets, which
 * wraps each child through GetWrappedObject and gives it this widget as Parent before it is added
 * to the child list. ParentDiagram, OffsetFrom and FootnoteNumber walk back up those Parent links,
 * so they depend on each container in the chain being set. The style properties all read through
 * the model object's style chain and convert colours, alignments and line ends into public types.
 */
using System;
using System.Collections.Generic;
using Quaratia.Linq;
using Quaratia.Document;
using Quaratia.DocumentModel;
using Quaratia.DocumentModel.Objects;
using Quaratia.DocumentAPI.Widgets;
using Quaratia.Platform.ObjectPersistanceContext;
using Quaratia.DocumentAPI.Utils;
using Quaratia.Platform.Drawing;
using Quaratia.Platform;


namespace Quaratia.DocumentAPI
{
    public abstract class RPWidget : RPObject, IRPWidgetContainer
    {
        /// <summary>
        /// Filled once by PopulateWidgets during construction; unrecognised child types are left
        /// out.
        /// </summary>
        private List<RPWidget> _Widgets;
        /// <summary>
        /// Filled on the first read of AllAnnotations and reused after that.
        /// </summary>
        private IEnumerable<RPAnnotation> _AllAnnotations;
        private IRPWidgetContainer _Parent;

        /// <summary>
        /// Casts the wrapped object again on every access; every property below reads through it.
        /// </summary>
        private DiagramObject DiagramObject => GetObjectTypedAs<DiagramObject>();
        private WidgetStyleChain StyleChain => DiagramObject.Chain;

        internal RPWidget(DiagramObject dObj)
            : base(dObj)
        {
            // Runs before Interaction is assigned, so child widgets are built and get their Parent
            // while this widget is still being constructed.
            PopulateWidgets();
            if (dObj.HasInteractions)
            {
                Interaction = new RPInteraction(dObj.IxMap);
            }
        }

        /// <summary>
        /// Maps a model object to its wrapper type and returns null for any type not listed;
        /// callers that add the result to a list must skip that null entry.
        /// </summary>
        internal static RPWidget GetWrappedObject(DiagramObject obj, IRPWidgetContainer parent)
        {
            RPWidget val = null;
            // Cases are tested top to bottom, so a model type that matched more than one listed
            // type would get the earlier wrapper.
            switch (obj)
            {
                case var _ when obj is Button:
                    val = new RPButton((Button)obj);
                    break;
                case var _ when obj is Checkbox:
                    val = new RPCheckbox((Checkbox)obj);
                    break;
                case var _ when obj is Connector:
                    val = new RPConnector((Connector)obj);
                    break;
                case var _ when obj is ComboBox:
                    val = new RPDropDownList((ComboBox)obj);
                    break;
                case var _ when obj is DynamicPanel:
                    val = new RPDynamicPanel((DynamicPanel)obj);
                    break;
                case var _ when obj is ImageBox:
                    val = new RPImage((ImageBox)obj);
                    break;
                case var _ when obj is InlineLink:
                    val = new RPInlineLink((InlineLink)obj);
                    break;
                case var _ when obj is ImageMapRegion:
                    val = new RPImageMapRegion((ImageMapRegion)obj);
                    break;
                case var _ when obj is InlineFrame:
                    val = new RPInlineFrame((InlineFrame)obj);
                    break;
                case var _ when obj is ListBox:
                    val = new RPListbox((ListBox)obj);
                    break;
                case var _ when obj is ReferenceDiagramObject:
                    val = new RPMasterInstance((ReferenceDiagramObject)obj);
                    break;
                case var _ when obj is MenuObject:
                    val = new RPMenu((MenuObject)obj);
                    break;
                case var _ when obj is RadioButton:
                    val = new RPRadioButton((RadioButton)obj);
                    break;
                case var _ when obj is VectorShape:
                    val = new RPShape((VectorShape)obj);
                    break;
                case var _ when obj is Table:
                    val = new RPTable((Table)obj);
                    break;
                case var _ when obj is TableCell:
                    val = new RPTableCell((TableCell)obj);
                    break;
                case var _ when obj is TextArea:
                    val = new RPTextArea((TextArea)obj);
                    break;
                case var _ when obj is TextBox:
                    val = new RPTextbox((TextBox)obj);
                    break;
                case var _ when obj is TreeNodeObject:
                    val = new RPTreeNode((TreeNodeObject)obj);
                    break;
                case var _ when obj is Repeater:
                    val = new RPRepeater((Repeater)obj);
                    break;
                case var _ when obj is Layer:
                    val = new RPLayer((Layer)obj);
                    break;
                case var _ when obj is Screenshot:
                    val = new RPScreenshot((Screenshot)obj);
                    break;
                default:
                    break;
            }

                // Parent is set only when a container is supplied and a wrapper was created;
                // otherwise the result's Parent stays null.
                if (parent != null)
                    val?.SetParent(parent);

            return val;
        }

        //this needs to be independent of the constructor
        //so we don't track parent/child references back
        internal void SetParent(IRPWidgetContainer container)
        {
            Parent = container;
        }

        public IRPWidgetContainer Parent
        {
            get
            {
                return _Parent;
            }

            private set
            {
                _Parent = value;
            }
        }

        /// <summary>
        /// Gets the widget's name.
        /// </summary>
        public string Name => DiagramObject.Name;

        public RPDiagram ParentDiagram
        {
            get
            {
                // Starts at this widget and climbs Parent links until a container is an RPDiagram.
                // Each non-diagram container in the chain must be an RPWidget for the cast to
                // succeed, and the result is null if the chain ends first.
                for (IRPWidgetContainer container = this; container != null; container = ((RPWidget)container).Parent)

                {
                    var diagram = container as RPDiagram;

                    if (diagram != null)
                    {
                        return diagram;
                    }
                }

                return null;
            }
        }

        public IEnumerable<RPWidget> Widgets => _Widgets;

        /// <summary>
        /// Yields each direct child followed by that child's own descendants, recursively; Union
        /// also drops repeated entries.
        /// </summary>
        public IEnumerable<RPWidget> WidgetsDeep => _Widgets.SelectMany(widget => new RPWidget[] { widget }.Union(widget.WidgetsDeep));

        internal RPWidget GetChildWidgetById(Guid id)
        {
            // Searches direct children only, not deeper descendants, and gives null when no handle
            // matches.
            return Widgets.FirstOrDefault(child => child.ObjectHandle.Value == id);
        }

        private void PopulateWidgets()
        {
            _Widgets = new List<RPWidget>();
            if (DiagramObject is IDiagramObjectContainer container)
            {
                foreach (DiagramObject childDObj in container.DiagramObjects)
                {
                    // GetWrappedObject can return null for unrecognised types, and that null is
                    // not stored as a child.
                    RPWidget child = GetWrappedObject(childDObj, this);
                    if (child != null)
                        _Widgets.Add(child);
                }
            }
        }

        /// <summary>
        /// Counts only children that were wrapped; unrecognised child types do not count.
        /// </summary>
        public bool HasChildren => _Widgets.Count > 0;

        public bool HasInteraction => Interaction != null;

        public RPInteraction Interaction { get; }

        public RPRectangle Rectangle
        {
            get
            {
                DiagramObject dObj = DiagramObject;
                // Connectors report their bounding rectangle rather than Rect; a missing model
                // object gives RPRectangle.Empty.
                if (dObj is Connector connector)
                {
                    return RPRectangle.Convert(connector.BoundingRect);
                }

                return dObj != null ? RPRectangle.Convert(dObj.Rect) : RPRectangle.Empty;
            }
        }

        public Point OffsetFrom(RPWidget ancestor)
        {
            // Adds this widget's location and that of each parent up to, but not including, the
            // ancestor. For example, a child at (10,5) inside a panel at (100,50) whose parent is
            // the ancestor gives (110,55). The ancestor must lie on the Parent chain, and each
            // step must be an RPWidget.
            Point accumulator = Point.EMPTY;

            RPWidget curr = this;
            while (curr != ancestor)
            {
                accumulator += curr.Rectangle.Location;
                curr = (RPWidget)curr.Parent;
            }

            return accumulator;
        }

        public bool IsAnnotated => DiagramObject.IsAnnotated;

        /// <summary>
        /// The wrapper list is built on the first read and cached, so annotations added to the
        /// model later are not reflected here.
        /// </summary>
        public IEnumerable<RPAnnotation> AllAnnotations => _AllAnnotations ?? (_AllAnnotations = DiagramObject.Annotations.Select(a => new RPAnnotation(a, this)).ToList());

        public RPAnnotation Annotation
        {
            get
            {
                // Wraps only the first annotation, and creates a new wrapper on each read rather
                // than using the cached list.
                var anno = DiagramObject.Annotations.FirstOrDefault();
                return anno == null ? null : new RPAnnotation(anno, this);
            }
        }

        public bool Enabled => !DiagramObject.Disabled;

        public int FootnoteNumber
        {
            get
            {
                // Requires ParentDiagram to be non-null. The zero-based annotation index becomes a
                // one-based footnote number, so index 0 gives 1, and a negative index gives -1.
                var index = ParentDiagram.GetObjectTypedAs<Diagram>().GetAnnotationIndex(DiagramObject);
                return index < 0 ? -1 : index + 1;
            }
        }

        public string ToolTip => DiagramObject.ToolTip;

        public void GetScreenshot(System.IO.Stream s, RPImageFormat format = RPImageFormat.Png, bool showFootnotes = false)
        {
            // Both overloads share the rendering helper and differ only in where the image is
            // saved.
            GetScreenshotHelper(x => x.SaveToMyStream(s, format.ToAxImageFormat()), format, showFootnotes);
        }

        public void GetScreenshot(string filename, RPImageFormat format = RPImageFormat.Png, bool showFootnotes = false)
        {
            GetScreenshotHelper(x => x.SaveToFile(filename, format.ToAxImageFormat()), format, showFootnotes);
        }

        private void GetScreenshotHelper(Action<IImage> savingFunc, RPImageFormat format, bool showFootnotes)
        {
            DiagramObject dObj = DiagramObject;

            // Nothing is written when there is no model object; the rendered image is disposed
            // once the save callback returns.
            if (dObj != null)
                using (var bmp = RPDrawingFunctions.RenderObjectBitmap(dObj, showFootnotes))
                {
                    savingFunc(bmp);
                }
        }

        public RPColor LineColor => GetColorFromFill(StyleChain.BorderFill);

        private RPColor GetColorFromFill(Fill fill)
        {
            // A gradient yields the colour of its first stop; any other fill, including null,
            // falls back to white.
            switch (fill)
            {
                case var _ when fill is LinearGradientFill:
                    return ((LinearGradientFill)fill).Stops.First().Color.ToRPColor();

                case var _ when fill is SolidFill:
                    return ((SolidFill)fill).Color.ToRPColor();

                default:
                    return AxColor.White.ToRPColor();
            }
        }

        public RPColor FillColor => GetColorFromFill(StyleChain.Fill);

        public string FontName => StyleChain.FontName;

        public double FontSize => StyleChain.FontSize;

        public string Typeface => StyleChain.Typeface.FullName;

        public int FontWeight => StyleChain.FontWeight;

        /// <summary>
        /// Returns the enum value's name as text.
        /// </summary>
        public string FontStyle => StyleChain.FontStyle.ToString();

        public int FontStretch => StyleChain.FontStretch;

        public bool Bold => StyleChain.Typeface.Bold;

        public bool Italic => StyleChain.Typeface.Italic;

        public bool Underline => StyleChain.Underline;

        public RPColor ForeColor => GetColorFromFill(StyleChain.ForeGroundFill);

        public double LineWidth => StyleChain.BorderWidth;

        public RPStringAlignment VerticalAlignment => StyleChain.VerticalAlignment.ToRPStringAlignment();

        public RPStringAlignment HorizontalAlignment => StyleChain.HorizontalAlignment.ToRPStringAlignment();

        public Pair<RPLineEnding, RPLineEnding> LineEnds
        {
            get
            {
                var pair = StyleChain.LineEnds;
                // Maps the start and end line endings separately and keeps their order.
                return new Pair<RPLineEnding, RPLineEnding>(pair.First.GetLineEnding(), pair.Second.GetLineEnding());
            }
        }

        public RPLinePattern LinePattern => StyleChain.LinePattern.GetLinePattern();

        public bool Placed => DiagramObject.Placed;

        internal bool IsContained => DiagramObject.IsContained;

        public Point FootnoteLocation => DiagramObject.FootnoteLocation;

        public Point Location => DiagramObject.Location;
    }
}
