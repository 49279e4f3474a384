// Stand-in for the desktop application's diagrams (not in this repository): a diagram keeps its
// objects and annotations, finds objects by type, and renders itself through the platform's
// drawing services.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Quaratia.DocumentModel.Objects;
using Quaratia.Platform;
using Quaratia.Platform.Drawing;
using Quaratia.Platform.ObjectPersistanceContext;
using Quaratia.Platform.RichTextServices;

namespace Quaratia.DocumentModel
{
    public partial interface IDiagramObjectContainer
    {
        DiagramObjectCollection DiagramObjects { get; }
    }

    /// <summary>Objects added here get the holder (diagram or object) as their parent.</summary>
    public partial class DiagramObjectCollection : Collection<DiagramObject>
    {
        private readonly object _Holder;

        public DiagramObjectCollection(object holder)
        {
            _Holder = holder;
        }

        protected override void InsertItem(int index, DiagramObject item)
        {
            base.InsertItem(index, item);
            item.Parent = _Holder;
            if (item.Owner == null)
                item.Owner = (_Holder as Diagram)?.Owner ?? (_Holder as DiagramObject)?.Owner;
        }

        protected override void RemoveItem(int index)
        {
            this[index].Parent = null;
            base.RemoveItem(index);
        }
    }

    public partial class AnnTreeMap : TreeMap
    {
    }

    public partial class Diagram : PersistableObject, IDiagramObjectContainer, IDisposable
    {
        public Diagram(PackageObject owner)
        {
            Owner = owner;
            DiagramObjects = new DiagramObjectCollection(this);
        }

        public PackageObject Owner { get; }

        public DiagramObjectCollection DiagramObjects { get; }

        public AnnTreeMap AnnTree { get; } = new AnnTreeMap();

        public double Magnification { get; set; } = 1.0;

        public DesignDocument ParentDocument => Owner?.ParentDocument;

        public Rect Bounds => DiagramObjects.Select(o => o.BoundingRect).BoundingRect();

        public bool IsViewAffectedFromParent(AdaptiveView view) => view != null && !view.Default;

        public IEnumerable<T> ObjectsOfType<T>(bool recurseIntoReferences = false, bool recurseIntoPanels = false, bool recurseIntoContainers = false) where T : class
        {
            return ObjectsOfType<T>(DiagramObjects, recurseIntoReferences, recurseIntoPanels, recurseIntoContainers);
        }

        private static IEnumerable<T> ObjectsOfType<T>(IEnumerable<DiagramObject> objs, bool references, bool panels, bool containers) where T : class
        {
            foreach (var obj in objs)
            {
                if (obj is T t)
                    yield return t;
                var nested = Enumerable.Empty<DiagramObject>();
                if (containers && obj is IDiagramObjectContainer c)
                    nested = c.DiagramObjects;
                if (panels && obj is DynamicPanel dp)
                    nested = nested.Concat(dp.PanelDiagrams.SelectMany(pd => pd.DiagramObjects));
                if (references && obj is ReferenceDiagramObject rdo && !rdo.IsNullOrBadMaster)
                    nested = nested.Concat(rdo.Diagram.DiagramObjects);
                foreach (var n in ObjectsOfType<T>(nested, references, panels, containers))
                    yield return n;
            }
        }

        /// <summary>Position of the object's first annotation in tree order, or -1.</summary>
        public int GetAnnotationIndex(DiagramObject obj)
        {
            var owned = AnnTree.Tree.Descendants().Select(n => AnnTree.GetObjectFromNode(n) as Annotation).ToList();
            return owned.FindIndex(a => a != null && a.OwnerId == obj.UniqueIdentifier);
        }

        public IImage RenderScreenshot(bool backgroundStyles, bool sketchOptions, bool showFootnotes, bool renderRepeaters = false)
        {
            var b = Bounds;
            return Render(DiagramObjects, new Rect(b.X, b.Y, Math.Max(b.Width, 1), Math.Max(b.Height, 1)));
        }

        public IImage RenderDiagramObjectToImage(DiagramObject obj, bool showFootnotes)
        {
            return Render(new[] { obj }, new Rect(obj.LocationInDiagram, obj.BoundingRect.Size));
        }

        private IImage Render(IEnumerable<DiagramObject> objs, Rect area)
        {
            IGraphics g;
            var img = AxPlatform.DrawingServices.CreateImageWithGraphics(new Size(Math.Ceiling(area.Width * Magnification), Math.Ceiling(area.Height * Magnification)), LineHeightOptions.Exact, out g);
            using (var white = new AxSolidBrush(AxColor.White))
                g.FillRect(white, 0, 0, img.Size.Width, img.Size.Height);
            g.ScaleTransform(Magnification, Magnification);
            g.TranslateTransform(-area.X, -area.Y);
            var ctx = new DiagramRenderingContext(g, false, false);
            foreach (var obj in objs)
                obj.Render(ctx);
            g.Dispose();
            return img;
        }

        public void Dispose() { }
    }

    public partial class SubDiagram : Diagram
    {
        public SubDiagram(PackageObject owner) : base(owner) { }
    }

    public partial class PanelDiagram : SubDiagram
    {
        public PanelDiagram(PackageObject owner) : base(owner) { }

        public new string Name { get; set; }

        public DynamicPanel ParentPanel { get; internal set; }
    }

    public partial class RepeatableDiagram : SubDiagram
    {
        public RepeatableDiagram(PackageObject owner) : base(owner) { }

        public new string Name { get; set; }
    }

    public partial class DiagramRenderingContext
    {
        public DiagramRenderingContext(IGraphics graphics, bool forPrototype, bool forEditing, object view = null)
        {
            Graphics = graphics;
        }

        public IGraphics Graphics { get; }
    }

    public partial interface IHasText
    {
        string Text { get; set; }
        AxAttributedString AttributedString { get; set; }
    }

    /// <summary>Units of measure; Convert scales through pixels at 96 per inch.</summary>
    public partial class DiagramUnits
    {
        private readonly double _Pixels;

        private DiagramUnits(double pixels)
        {
            _Pixels = pixels;
        }

        public static readonly DiagramUnits Pixels = new DiagramUnits(1);
        public static readonly DiagramUnits Inches = new DiagramUnits(96);

        public Size ConvertTo(DiagramUnits target, Size size) => new Size(size.Width * _Pixels / target._Pixels, size.Height * _Pixels / target._Pixels);
    }

    public partial class BoxModel
    {
        public int Version { get; set; } = 7;

        public bool Pre7() => Version < 7;
    }

    public static partial class GraphicsStyleFunctions
    {
        /// <summary>Sketch styling of a page is not drawn by the stand-in; the graphics is used as is.</summary>
        public static IGraphics Get(this IGraphics graphics, PageStyleChain chain, bool sketch) => graphics;
    }
}
