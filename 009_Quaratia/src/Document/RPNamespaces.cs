using Quaratia.Constants;
using System.Collections.Generic;
using System.Linq;

namespace Quaratia.Document
{
    /// <summary>
    /// Represents the different types of IxTreeMapEventType
    /// </summary>
    public enum RPEventType
    {
        /// <summary>
        /// Unknown or other
        /// </summary>
        Other,

        /// <summary>
        /// OnClick Event
        /// </summary>
        OnClick,

        /// <summary>
        /// OnMouseOver Event
        /// </summary>
        OnMouseOver,

        /// <summary>
        /// OnMouseOut Event
        /// </summary>
        OnMouseOut,

        /// <summary>
        /// OnLoad Event
        /// </summary>
        OnLoad,

        /// <summary>
        /// OnChange Event
        /// </summary>
        OnChange,

        /// <summary>
        /// OnKeyUp Event
        /// </summary>
        OnKeyUp,

        /// <summary>
        /// Raised Event
        /// </summary>
        Raised
    }

    /// <summary>
    /// A specific type of ending for a line
    /// </summary>
    public enum RPLineEnding : short
    {
        /// <summary>
        /// No ending
        /// </summary>
        None = 1,

        /// <summary>
        /// "&lt;"
        /// </summary>
        ReverseCrow = 2,

        /// <summary>
        /// A filled triangle
        /// </summary>
        FilledTriangle = 3,

        /// <summary>
        /// An unfilled triangle
        /// </summary>
        SkinnyTriangle = 4,

        /// <summary>
        /// A diamond
        /// </summary>
        Diamond = 5,

        /// <summary>
        /// "|" end
        /// </summary>
        CrossBar = 6,
    }

    /// <summary>
    /// A specific pattern that defines a line
    /// </summary>
    public enum RPLinePattern
    {
        /// <summary>
        /// No pattern (solid)
        /// </summary>
        Solid = 1,
        /// <summary>
        /// - - -
        /// </summary>
        LongDash = 2,
        /// <summary>
        /// -- -
        /// </summary>
        MediumDash = 3,
        /// <summary>
        /// - -
        /// </summary>
        ShortDash = 4,
        /// <summary>
        /// . - . - 
        /// </summary>
        DashDot = 5,
        /// <summary>
        /// . . . .
        /// </summary>
        DashDotDot = 6,
        /// <summary>
        /// - - -  -
        /// </summary>
        LongDashShortDash = 7,
        /// <summary>
        /// .  .  .
        /// </summary>
        Dot = 8,

        /// <summary>
        /// No lines
        /// </summary>
        None
    }

    /// <summary>
    /// Represents the types of party/public Masters
    /// </summary>
    public enum RPMasterMode
    {
        /// <summary>
        /// Background and regular normal Masters
        /// </summary>
        Normal = 0,

        /// <summary>
        /// Background Masters (AKA Global Masters)- pages all have identical backgrounds
        /// </summary>
        Background = 1,

        /// <summary>
        /// Custom widget-templates that the user can drag from page to page
        /// </summary>
        CustomWidget = 2
    }

    /// <summary>
    /// Without explicit values, Page is 0 and Master is 1, so adding or reordering members shifts
    /// any stored numbers.
    /// </summary>
    public enum RPPackageType
    {
        Page,
        Master,
    }

    /// <summary>
    /// The string alignment options used to arrange text in a cell.
    /// </summary>
    public enum RPStringAlignment
    {
        /// <summary>
        /// Specifies the near position along the alignment line.
        /// </summary>
        Near = 0,

        /// <summary>
        /// Specifies the center position along the alignment line.
        /// </summary>
        Center = 1,

        /// <summary>
        /// Specifies the far position along the alignment line.
        /// </summary>
        Far = 2,

        /// <summary>
        /// Not applicable
        /// </summary>
        None = 3
    }

    /// <summary>
    /// Represents the different types of targets for an event
    /// </summary>
    public enum RPTargetType
    {
        /// <summary>
        /// This is the fallback that RPTarget reports for any target type it does not map
        /// explicitly.
        /// </summary>
        WebUrl = 0,

        /// <summary>
        /// Link to another page (may be associated with conditions)
        /// </summary>
        Page = 1,

        /// <summary>
        /// The numbers 0 to 3 are public values. RPTarget maps them by name, not by cast.
        /// </summary>
        ReloadPage = 2,

        /// <summary>
        /// Return to last opened page
        /// </summary>
        BackUrl = 3,
    }

    /// <summary>
    /// The class of nodes represented in a sitemap
    /// </summary>
    public enum RPTreeMapNodeType
    {
        /// <summary>
        /// A folder that holds other folders or PackageHandles
        /// </summary>
        Folder,

        /// <summary>
        /// An object that references a page or master
        /// </summary>
        PackageHandle,
    }
}

namespace Quaratia.Document.Widgets
{
    /// <summary>
    /// Represents the different orientation modes of a Dynamic Panel
    /// </summary>
    public enum RPScrollbars
    {
        /// <summary>
        /// No scrollbars are visible
        /// </summary>
        Hidden = 0,

        /// <summary>
        /// Scrollbars appear when necessary
        /// </summary>
        Auto = 1,

        /// <summary>
        /// Scrollbars always appear
        /// </summary>
        Both = 2,
    }

    /// <summary>
    /// Members have implicit values from 0, so Left is 0 and None is 4. Their order fixes those
    /// numbers.
    /// </summary>
    public enum RPShapeConnectionPoint
    {
        Left,
        Right,
        Top,
        Bottom,
        None
    }
}

namespace Quaratia.DocumentAPI
{
    /// <summary>
    /// Implementers expose their widgets as a sequence. Whether it is cached or rebuilt is up to
    /// each implementer.
    /// </summary>
    public interface IRPWidgetContainer
    {
        IEnumerable<RPWidget> Widgets { get; }
    }

    /// <summary>
    /// the image format
    /// </summary>
    public enum RPImageFormat
    {
        /// <summary>
        /// The values are explicit and not contiguous, so any conversion by cast must keep these
        /// exact numbers.
        /// </summary>
        Bmp = 0,

        Gif = 3,

        Jpeg = 5,

        Png = 7,
    }
}

namespace Quaratia.DocumentAPI.Widgets
{
    /// <summary>
    /// Represents the different types of shapes that can be used with a RPShapeWidget object
    /// </summary>
    public enum RPShapeType
    {
        /// <summary>
        /// The values fall into separate ranges: 0 to 33, then 100 to 106, then 202 to 216, then
        /// 300. The numbers are explicit, so they must not be renumbered.
        /// </summary>
        Rectangle = 0,

        Top = 2,

        Bottom = 3,

        Left = 4,

        Right = 5,

        TabLeft = 6,

        TabRight = 7,

        TabBottomLeft = 8,

        TabBottomRight = 9,

        Placeholder = 10,

        TriangleUp = 11,

        TriangleRight = 12,

        TriangleDown = 13,

        TriangleLeft = 14,

        Ellipse = 15,

        ArrowButtonRight = 16,

        ArrowButtonLeft = 17,

        Drop = 18,

        SquareBracket = 19,

        CurlyBracket = 20,

        DropUpsideDown = 21,

        Star = 22,

        Heart = 23,

        Plus = 24,

        ArrowRight = 25,

        ArrowLeft = 26,

        SpeechBubbleRight = 27,

        SpeechBubbleLeft = 28,

        HorizontalLine = 29,

        VerticalLine = 30,

        ArrowDouble = 31,

        Pie = 32,

        RightTriangle = 33,

        /// <summary>
        /// Paragraph and the heading levels H1 to H6 take a block of their own, from 100 to 106.
        /// </summary>
        Paragraph = 100,

        H1 = 101,

        H2 = 102,

        H3 = 103,

        H4 = 104,

        H5 = 105,

        H6 = 106,


        /// <summary>
        /// This range from 202 has gaps at 209 and 215. Those numbers have no member, and a cast
        /// that yields them is not a named shape.
        /// </summary>
        BeveledRectangle = 202,

        Diamond = 203,
        File = 204,
        Bracket = 205,
        Semicircle = 206,
        Triangle = 207,
        Trapezoid = 208,
        Hexagon = 210,
        Parallelogram = 211,
        Actor = 212,
        Database = 213,
        StackedRect = 214,
        StackedFile = 216,

        /// <summary>
        /// Vector stands alone at 300.
        /// </summary>
        Vector = 300,
    }
}
