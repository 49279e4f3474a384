// Stand-in for the desktop application's diagram objects (not in this repository): an object keeps
// its name, bounds, text, style, states and interactions, knows its parent, and draws itself as a
// filled, outlined rectangle.
using System;
using System.Collections.Generic;
using System.Linq;
using Quaratia.Constants;
using Quaratia.DocumentModel.Interaction;
using Quaratia.DocumentModel.Objects;
using Quaratia.Platform;
using Quaratia.Platform.Drawing;
using Quaratia.Platform.ObjectPersistanceContext;

namespace Quaratia.DocumentModel
{
    public partial class DiagramObject : PersistableObject
    {
        private IxTreeMap _IxMap;

        public string Name { get; set; }

        public PackageObject Owner { get; set; }

        public PackageObject RootOwner => Owner;

        /// <summary>The diagram or the object that holds this one.</summary>
        public object Parent { get; internal set; }

        public Diagram ParentDiagram => Parent as Diagram ?? (Parent as DiagramObject)?.ParentDiagram;

        public bool IsContained => Parent is DiagramObject;

        /// <summary>Bounds relative to the parent.</summary>
        public Rect Rect { get; set; }

        public virtual Rect BoundingRect => Rect;

        public Point Location => Rect.Location;

        public Point LocationInDiagram => Parent is DiagramObject p ? p.LocationInDiagram + Location : Location;

        public void SetLocation(Point location)
        {
            Rect = new Rect(location, Rect.Size);
        }

        public Point FootnoteLocation => Location;

        public WidgetStyleChain Chain { get; } = new WidgetStyleChain();

        public IxStyleSet IxStyles { get; } = new IxStyleSet();

        public IxStyleState CurrentStyleState { get; private set; }

        public void SetStateStyle(IxStyleState state, bool keepSelection = false)
        {
            CurrentStyleState = state;
        }

        public bool Selected { get; set; }

        public bool Disabled { get; set; }

        public bool PrototypeVisible { get; set; } = true;

        public bool Placed { get; set; } = true;

        public string ToolTip { get; set; }

        public IxTreeMap IxMap => _IxMap ?? (_IxMap = new IxTreeMap(this));

        public bool HasInteractions => _IxMap != null && _IxMap.GetEvents().Any();

        public bool HasOnLoadActions()
        {
            var e = HasInteractions ? _IxMap.GetEvent(IxEventType.OnPageLoad) : null;
            return e != null && _IxMap.GetCases(e).Any(c => _IxMap.GetActions(c).Any());
        }

        public IEnumerable<Annotation> Annotations
        {
            get
            {
                var tree = ParentDiagram?.AnnTree;
                if (tree == null)
                    return new Annotation[0];
                return tree.Tree.Descendants().Select(n => tree.GetObjectFromNode(n) as Annotation).Where(a => a != null && a.OwnerId == UniqueIdentifier).ToList();
            }
        }

        public bool IsAnnotated => Annotations.Any();

        /// <summary>A copy with new identities, made from the object's saved form.</summary>
        public DiagramObject Copy(PackageObject owner)
        {
            var copy = Saving.PackageSerializer.ReadObject(Saving.PackageSerializer.WriteObject(this), owner, true);
            return copy;
        }

        public virtual void Render(DiagramRenderingContext ctx)
        {
            if (!PrototypeVisible)
                return;
            var g = ctx.Graphics;
            using (var fill = new AxSolidBrush(Chain.Fill?.Color ?? default))
                g.FillRect(fill, Rect.X, Rect.Y, Rect.Width, Rect.Height);
            using (var border = new AxSolidBrush(Chain.BorderFill?.Color ?? default))
            using (var pen = new AxPen(border))
                g.DrawRect(pen, Rect.X, Rect.Y, Rect.Width, Rect.Height);
            if (this is IDiagramObjectContainer c)
            {
                var state = g.Save();
                g.TranslateTransform(Rect.X, Rect.Y);
                foreach (var child in c.DiagramObjects)
                    child.Render(ctx);
                g.Restore(state);
            }
        }
    }
}
