// Stand-in for the desktop application's widget styles (not in this repository): fills, fonts,
// line ends, per-state interaction styles, images and attributed text.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Quaratia.DocumentModel.Interaction;
using Quaratia.Platform;
using Quaratia.Platform.Drawing;

namespace Quaratia.Platform.Drawing
{
    public partial class Typeface
    {
        public string FamilyName { get; set; } = "Arial";
        public bool Bold { get; set; }
        public bool Italic { get; set; }

        public string FullName => FamilyName + (Bold ? " Bold" : "") + (Italic ? " Italic" : "");
    }

    public partial struct ArrowStylePair
    {
        public ArrowStylePair(ArrowStyle first, ArrowStyle second)
        {
            First = first;
            Second = second;
        }

        public ArrowStyle First { get; }
        public ArrowStyle Second { get; }
    }

    /// <summary>An image held by a widget; the stand-in keeps only its file type and rendered form.</summary>
    public partial class AxImage
    {
        public string ImageFileExtension { get; set; } = "";

        public IImage DisplayImage { get; set; } = new RasterImage(1, 1);
    }
}

namespace Quaratia.Platform
{
    public partial class AxAttributedString
    {
        public AxAttributedString(string text)
        {
            Text = text ?? "";
        }

        public string Text { get; private set; }

        public void Replace(string oldValue, string newValue)
        {
            Text = Text.Replace(oldValue, newValue);
        }
    }
}

namespace Quaratia.DocumentModel
{
    public partial class WidgetStyleChain
    {
        public Fill Fill { get; set; } = new SolidFill(AxColor.White);
        public Fill BorderFill { get; set; } = new SolidFill(new AxColor(255, 0, 0, 0));
        public Fill ForeGroundFill { get; set; } = new SolidFill(new AxColor(255, 0, 0, 0));
        public string FontName { get; set; } = "Arial";
        public double FontSize { get; set; } = 13;
        public Typeface Typeface { get; set; } = new Typeface();
        public int FontWeight { get; set; } = 400;
        public string FontStyle { get; set; } = "Normal";
        public int FontStretch { get; set; } = 5;
        public bool Underline { get; set; }
        public double BorderWidth { get; set; } = 1;
        public AxStringAlignment VerticalAlignment { get; set; } = AxStringAlignment.Center;
        public AxStringAlignment HorizontalAlignment { get; set; } = AxStringAlignment.Center;
        public ArrowStylePair LineEnds { get; set; }
        public LineStyle LinePattern { get; set; } = LineStyle.Solid;
    }
}

namespace Quaratia.DocumentModel.Interaction
{
    public partial class StyleProperty<T> where T : class
    {
        private readonly IxStyle _Style;
        private readonly string _Name;

        internal StyleProperty(IxStyle style, string name)
        {
            _Style = style;
            _Name = name;
        }

        public T Value
        {
            get { return _Style.Values.TryGetValue(_Name, out var v) ? v as T : null; }
            set { _Style.Values[_Name] = value; }
        }
    }

    /// <summary>The properties a state overrides; enumerating yields those that are set.</summary>
    public partial class IxStyle : IEnumerable<KeyValuePair<string, object>>
    {
        public Dictionary<string, object> Values { get; } = new Dictionary<string, object>();

        public StyleProperty<AxImage> ImageProp => new StyleProperty<AxImage>(this, "Image");

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => Values.Where(v => v.Value != null).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class IxStyleSet
    {
        private readonly Dictionary<IxStyleState, IxStyle> _Styles = new Dictionary<IxStyleState, IxStyle>();

        public IxStyle this[IxStyleState state] => _Styles.TryGetValue(state, out var s) ? s : (_Styles[state] = new IxStyle());
    }
}

namespace Quaratia.DocumentModel.Extensions
{
    public static partial class StyleFunctions
    {
        public static bool Any(IxStyle style) => style != null && style.Any();
    }
}
