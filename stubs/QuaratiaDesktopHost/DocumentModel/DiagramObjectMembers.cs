// Stand-in for the desktop application's diagram objects (not in this repository): the geometry,
// style and text members the vector-scene converter (023) sets and reads back. Style members go to
// the object's style chain.
using System;
using System.Collections.Generic;
using System.Linq;
using Quaratia.DocumentModel.Objects;
using Quaratia.Platform;
using Quaratia.Platform.Drawing;
using Quaratia.Platform.ObjectPersistanceContext;

namespace Quaratia.DocumentModel
{
    public partial class DiagramObject
    {
        private AxAttributedString _AttributedString;

        /// <summary>
        /// The package an object made for owner belongs to: the owner itself, or the page of a panel
        /// state.
        /// </summary>
        protected static PackageObject PackageOf(PersistableObject owner)
        {
            return owner as PackageObject ?? (owner as PanelState)?.PanelDiagram?.Owner;
        }

        public string DisplayName => Name;

        public Size Size => Rect.Size;
        public double Width => Rect.Width;
        public double Height => Rect.Height;

        public void SetRect(Rect rect, bool updateChildren = false)
        {
            Rect = rect;
        }

        /// <summary>Moves the object by offset; objects in others move by themselves.</summary>
        public virtual void Move(Point offset, IEnumerable<DiagramObject> others)
        {
            SetLocation(Location + offset);
        }

        /// <summary>Location on the page, through the dynamic panels that hold the object.</summary>
        public Point LocationInEditorDiagram
        {
            get
            {
                var panel = (ParentDiagram as PanelDiagram)?.ParentPanel;
                return panel == null ? LocationInDiagram : panel.LocationInEditorDiagram + LocationInDiagram;
            }
        }

        public Rect BoundingRectInEditor => new Rect(LocationInEditorDiagram, Rect.Size);

        public double Rotation { get; private set; }
        public double TextRotation { get; private set; }

        public void SetRotations(double rotation, double textRotation)
        {
            Rotation = rotation;
            TextRotation = textRotation;
        }

        public bool Visible => PrototypeVisible;

        public bool IsLocked { get; set; }

        /// <summary>
        /// Objects with plain text (IHasText) keep the text there too; text changed there since
        /// reads back as a plain attributed string.
        /// </summary>
        public AxAttributedString AttributedString
        {
            get
            {
                if (this is IHasText hasText && (_AttributedString?.Text ?? "") != (hasText.Text ?? ""))
                    return new AxAttributedString(hasText.Text);
                return _AttributedString;
            }
            set
            {
                _AttributedString = value;
                if (this is IHasText hasText)
                    hasText.Text = value?.Text ?? "";
            }
        }

        public WidgetStyleChain MyStyle => Chain;

        public Fill Fill { get => Chain.Fill; set => Chain.Fill = value; }
        public Fill BorderFill { get => Chain.BorderFill; set => Chain.BorderFill = value; }
        public double BorderWidth { get => Chain.BorderWidth; set => Chain.BorderWidth = value; }
        public double Opacity { get => Chain.Opacity; set => Chain.Opacity = value; }
        public double CornerRadius { get => Chain.CornerRadius; set => Chain.CornerRadius = value; }
        public Position CornerVisibility => Chain.CornerVisibility;
        public Position BorderVisibility => Chain.BorderVisibility;
        public AxStringAlignment VerticalAlignment => Chain.VerticalAlignment;
        public LineStyle LinePattern { get => Chain.LinePattern; set => Chain.LinePattern = value; }
        public Shadow TextShadow => Chain.TextShadow;
        public Shadow InnerShadow { get => Chain.InnerShadow; set => Chain.InnerShadow = value; }
        public Shadow OuterShadow { get => Chain.OuterShadow; set => Chain.OuterShadow = value; }
        public Blur WidgetBlur { get => Chain.WidgetBlur; set => Chain.WidgetBlur = value; }
        public Blur BackdropBlur { get => Chain.BackdropBlur; set => Chain.BackdropBlur = value; }
        public double PaddingTop => Chain.PaddingTop;
        public double PaddingRight => Chain.PaddingRight;
        public double PaddingLeft => Chain.PaddingLeft;
        public AxFont Font => new AxFont(Chain.FontName, Chain.FontSize);

        /// <summary>The connection points in the middle of each side, by id.</summary>
        public Dictionary<Guid, ConnectorPoint> ConnectorPoints { get; } = new[] { ConnectorPoint.TOP, ConnectorPoint.RIGHT, ConnectorPoint.BOTTOM, ConnectorPoint.LEFT }.ToDictionary(p => p.Id);
    }

    public static partial class DiagramObjectFunctions
    {
        public static Rect BoundingRect(this IEnumerable<DiagramObject> objects) => objects.Select(o => o.BoundingRect).BoundingRect();
    }
}

namespace Quaratia.DocumentModel.Objects
{
    public partial class ConnectorPoint
    {
        public static readonly Guid TOPGUID = new Guid("9e2e4b80-0000-4000-8000-000000000001");
        public static readonly Guid RIGHTGUID = new Guid("9e2e4b80-0000-4000-8000-000000000002");
        public static readonly Guid BOTTOMGUID = new Guid("9e2e4b80-0000-4000-8000-000000000003");
        public static readonly Guid LEFTGUID = new Guid("9e2e4b80-0000-4000-8000-000000000004");

        internal static readonly ConnectorPoint TOP = new ConnectorPoint(TOPGUID, Position.Top);
        internal static readonly ConnectorPoint RIGHT = new ConnectorPoint(RIGHTGUID, Position.Right);
        internal static readonly ConnectorPoint BOTTOM = new ConnectorPoint(BOTTOMGUID, Position.Bottom);
        internal static readonly ConnectorPoint LEFT = new ConnectorPoint(LEFTGUID, Position.Left);

        public ConnectorPoint(Guid id, Position side)
        {
            Id = id;
            Side = side;
        }

        public Guid Id { get; }
        public Position Side { get; }

        /// <summary>The side of the rect the point leaves from.</summary>
        public Position Direction(Rect rect) => Side;
    }
}
