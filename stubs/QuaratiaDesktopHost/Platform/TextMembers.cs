// Stand-in for the desktop application's rich text model (not in this repository), continued: the
// members of paragraphs, runs, fonts, styles and text positions that the Windows platform's text
// editor (010) calls. Values are kept and computed from the parts' own state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Quaratia.MathLib;
using Quaratia.Platform.Drawing;
using Quaratia.Platform.ObjectPersistanceContext;
using Quaratia.Platform.RichTextServices;

namespace Quaratia.Platform
{
    public partial class AxRun : IRun
    {
        public int Length => Text?.Length ?? 0;

        public string Family
        {
            get => Typeface.Family;
            set => Typeface = new FontProps(value, Typeface.Weight, Typeface.Style, Typeface.Stretch, Typeface.Decorations);
        }

        public int Stretch
        {
            get => Typeface.Stretch;
            set => Typeface = new FontProps(Typeface.Family, Typeface.Weight, Typeface.Style, value, Typeface.Decorations);
        }

        /// <summary>Picks the bold and italic faces of the run's family from the two legacy flags.</summary>
        public void LegacyInferTypeface(bool bold, bool italic) =>
            Typeface = new FontProps(Typeface.Family, bold ? 700 : 400, italic ? AxFontStyle.Italic : AxFontStyle.Normal, Typeface.Stretch, Typeface.Decorations);
    }

    /// <summary>A span of inlines that links to a target.</summary>
    public partial class AxHyperlink : AxSpan
    {
        public AxHyperlink(IEnumerable<Inline> inlines, object link, object target)
            : base(inlines)
        {
            Link = link;
            Target = target;
        }

        public object Link { get; }
        public object Target { get; }
    }

    public partial class AxParagraph : IParagraph
    {
        public AxParagraph(string text, WidgetStyle style = null)
            : this(new AxRun(text ?? ""))
        {
        }

        public AxParagraph(IEnumerable<AxRun> runs, AxStringAlignment alignment)
            : this(runs.Cast<Inline>())
        {
            HorizontalAlignment = alignment;
        }

        public AxWordWrapping Wrapping { get; set; } = AxWordWrapping.WordWrap;
        public AxStringTrimming Trimming { get; set; } = AxStringTrimming.None;

        public AxRun FirstRun => Inlines.OfType<AxRun>().FirstOrDefault() ?? Inlines.OfType<AxSpan>().SelectMany(s => s.Inlines.OfType<AxRun>()).FirstOrDefault();

        private IEnumerable<AxRun> Runs => Inlines.SelectMany(i => i is AxSpan span ? span.Inlines.OfType<AxRun>() : i is AxRun run ? new[] { run } : Enumerable.Empty<AxRun>());

        public StringBuilder GetTextStringBuilder()
        {
            var builder = new StringBuilder();
            foreach (var run in Runs) builder.Append(run.Text);
            return builder;
        }

        public int Length => GetTextStringBuilder().Length;

        public void Freeze()
        {
        }

        public void AppendTrailingNewline()
        {
            var last = Runs.LastOrDefault();
            if (last == null) Inlines.Add(new AxRun("\n"));
            else if (!last.Text.EndsWith("\n")) last.Text += "\n";
        }
    }

    public partial class AxAttributedString
    {
        public static AxAttributedString FromText(string text) => FromText(text, null);

        /// <summary>One paragraph a line of the text, each a run formatted like the given run.</summary>
        public static AxAttributedString FromText(string text, AxRun format)
        {
            var paragraphs = (text ?? "").Split('\n').Select(line =>
            {
                var run = new AxRun(line);
                if (format != null)
                {
                    run.Typeface = format.Typeface;
                    run.Size = format.Size;
                    run.Color = format.Color;
                    run.Underline = format.Underline;
                    run.Strikethrough = format.Strikethrough;
                    run.TextBaseline = format.TextBaseline;
                    run.CharacterSpacing = format.CharacterSpacing;
                }
                return new AxParagraph(run);
            });
            return new AxAttributedString(paragraphs);
        }

        public AxAttributedString Clone() => new AxAttributedString(Paragraphs.Select(p => new AxParagraph(p.Inlines.ToList())
        {
            HorizontalAlignment = p.HorizontalAlignment,
            LineSpacing = p.LineSpacing,
            ListInfo = p.ListInfo,
        }));

        /// <summary>Ends every paragraph but the last with a newline (the last too when asked).</summary>
        public void AddNewlines(bool includeLast)
        {
            for (var i = 0; i < Paragraphs.Count; i++)
                if (i < Paragraphs.Count - 1 || includeLast)
                    Paragraphs[i].AppendTrailingNewline();
        }

        public void RemoveTrailingNewlines()
        {
            foreach (var run in Paragraphs.SelectMany(p => p.Inlines.OfType<AxRun>()))
                run.Text = run.Text?.TrimEnd('\n', '\r');
        }

        /// <summary>Drops the formatting the target does not support: links when it has no link capability.</summary>
        public void SyncToCapabilities(Capabilities capabilities, WidgetStyle style)
        {
            if (capabilities.Links()) return;
            foreach (var paragraph in Paragraphs)
            {
                var inlines = paragraph.Inlines.SelectMany(i => i is AxHyperlink link ? link.Inlines : new List<Inline> { i }).ToList();
                paragraph.Inlines.Clear();
                paragraph.Inlines.AddRange(inlines);
            }
        }
    }
}

namespace Quaratia.Platform.Drawing
{
    public partial class FontProps
    {
        public const string DEFAULT_FONT_NAME = "Arial";
        public const int DuplicationThreshold = 50;

        public int _Weight;
        public bool _WeightOverridden;
        public bool _WeightIndeterminate;

        public string Name { get; set; }
        public bool Simulated { get; set; }
        public string FullName { get; private set; }
        public bool Bold => Weight >= 600;
        public bool Italic => Style == AxFontStyle.Italic || Style == AxFontStyle.Oblique;

        public void RegisterTypeface(string fullName, string postscriptName) => FullName = fullName;

        /// <summary>Weights closer than the duplication threshold to a standard weight are moved onto it.</summary>
        public static int FixWeightForDuplicates(int weight)
        {
            var standard = (int)Math.Round(weight / 100d) * 100;
            return Math.Abs(standard - weight) <= DuplicationThreshold ? Math.Max(100, Math.Min(900, standard)) : weight;
        }
    }

    public partial class AxFont
    {
        public AxFont(string family, double size, int weight, AxFontStyle style, int stretch, bool underline)
            : this(family, size)
        {
            Weight = weight;
            Style = style;
            Stretch = stretch;
            Underline = underline;
        }

        public double SizeInPoints => Size.PixelsToPoints();
        public int Weight { get; } = 400;
        public AxFontStyle Style { get; } = AxFontStyle.Normal;
        public int Stretch { get; } = 5;
        public bool Underline { get; }
    }
}

namespace Quaratia.Platform.ObjectPersistanceContext
{
    /// <summary>A style property: its value and whether the style defines it (OD).</summary>
    public partial class StyleProperty<T>
    {
        private T _Value;

        public bool IsDefined { get; private set; }

        public T Value
        {
            get => _Value;
            set
            {
                _Value = value;
                IsDefined = true;
            }
        }

        public object ValueAsObject
        {
            get => IsDefined ? _Value : null;
            set
            {
                if (value == null) IsDefined = false;
                else Value = (T)value;
            }
        }

        public bool OD() => IsDefined;
    }

    public partial class WidgetStyle
    {
        public StyleProperty<string> FontNameProp { get; } = new StyleProperty<string>();
        public StyleProperty<double> FontSizeProp { get; } = new StyleProperty<double>();
        public StyleProperty<int> FontWeightProp { get; } = new StyleProperty<int>();
        public StyleProperty<AxFontStyle> FontStyleProp { get; } = new StyleProperty<AxFontStyle>();
        public StyleProperty<int> FontStretchProp { get; } = new StyleProperty<int>();
        public StyleProperty<bool> UnderlineProp { get; } = new StyleProperty<bool>();
        public StyleProperty<Fill> ForeGroundFillProp { get; } = new StyleProperty<Fill>();
        public StyleProperty<AxStringAlignment> HorizontalAlignmentProp { get; } = new StyleProperty<AxStringAlignment>();
        public StyleProperty<double> LineSpacingProp { get; } = new StyleProperty<double>();
        public StyleProperty<double> CharacterSpacingProp { get; } = new StyleProperty<double>();
        public StyleProperty<bool> StrikethroughProp { get; } = new StyleProperty<bool>();
        public StyleProperty<TextListInfo> ListInfoProp { get; } = new StyleProperty<TextListInfo>();
        public StyleProperty<Baseline> TextBaselineProp { get; } = new StyleProperty<Baseline>();
    }

    public partial struct TextListInfo
    {
        private const double INDENT_PIXELS = 24;

        public bool IsList => ListType != Quaratia.ObjectPersistanceContext.TextListType.None;
        public float IndentPixels => IsList ? (float)((IndentLevel + 1) * INDENT_PIXELS) : 0f;

        public static TextListInfo Bullet(int indentLevel) => new TextListInfo { IndentLevel = indentLevel, ListType = Quaratia.ObjectPersistanceContext.TextListType.Bullet, ListChar = "•" };

        public static bool operator ==(TextListInfo a, TextListInfo b) => a.IndentLevel == b.IndentLevel && a.ListType == b.ListType && a.ListChar == b.ListChar;
        public static bool operator !=(TextListInfo a, TextListInfo b) => !(a == b);
        public override bool Equals(object obj) => obj is TextListInfo t && t == this;
        public override int GetHashCode() => HashCode.Combine(IndentLevel, ListType, ListChar);
    }
}

namespace Quaratia.Platform.RichTextServices
{
    public partial class RichTextStyle : WidgetStyle
    {
        public RichTextStyle(string name, bool isSelectionStyle)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public partial interface IParagraph
    {
        AxRun FirstRun { get; }
        List<Inline> Inlines { get; }
        double LineSpacing { get; }
        AxStringAlignment HorizontalAlignment { get; }
        AxWordWrapping Wrapping { get; }
        AxStringTrimming Trimming { get; }
    }

    public partial interface IRun
    {
        int Length { get; }
        string Family { get; }
        int Weight { get; }
        int Stretch { get; }
        AxFontStyle Style { get; }
        double Size { get; }
        bool Underline { get; }
        double CharacterSpacing { get; }
        bool Strikethrough { get; }
        Baseline TextBaseline { get; }
        AxColor Color { get; }
    }

    /// <summary>A caret place: the paragraph and the character location inside it.</summary>
    public partial struct TextPosition : IEquatable<TextPosition>, IComparable<TextPosition>
    {
        public TextPosition(int paragraphIndex, int location)
        {
            ParagraphIndex = paragraphIndex;
            Location = location;
        }

        public int ParagraphIndex { get; set; }
        public int Location { get; set; }
        public bool AtBeginning => ParagraphIndex == 0 && Location == 0;
        public bool AtBeginningOfPar => Location == 0;

        public void Deconstruct(out int paragraphIndex, out int location)
        {
            paragraphIndex = ParagraphIndex;
            location = Location;
        }

        public static implicit operator TextPosition((int ParagraphIndex, int Location) t) => new TextPosition(t.ParagraphIndex, t.Location);
        public static TextPosition operator +(TextPosition p, int offset) => new TextPosition(p.ParagraphIndex, p.Location + offset);
        public static TextPosition operator -(TextPosition p, int offset) => new TextPosition(p.ParagraphIndex, p.Location - offset);
        public static bool operator ==(TextPosition a, TextPosition b) => a.Equals(b);
        public static bool operator !=(TextPosition a, TextPosition b) => !a.Equals(b);
        public static bool operator <(TextPosition a, TextPosition b) => a.CompareTo(b) < 0;
        public static bool operator >(TextPosition a, TextPosition b) => a.CompareTo(b) > 0;
        public static bool operator <=(TextPosition a, TextPosition b) => a.CompareTo(b) <= 0;
        public static bool operator >=(TextPosition a, TextPosition b) => a.CompareTo(b) >= 0;

        public int CompareTo(TextPosition other) => ParagraphIndex != other.ParagraphIndex ? ParagraphIndex.CompareTo(other.ParagraphIndex) : Location.CompareTo(other.Location);
        public bool Equals(TextPosition other) => ParagraphIndex == other.ParagraphIndex && Location == other.Location;
        public override bool Equals(object obj) => obj is TextPosition p && Equals(p);
        public override int GetHashCode() => HashCode.Combine(ParagraphIndex, Location);
        public override string ToString() => $"({ParagraphIndex}, {Location})";
    }
}

namespace Quaratia.Core.Utils
{
    public partial struct Range
    {
        public static implicit operator Range((int Start, int Length) t) => new Range(t.Start, t.Length);

        public void Deconstruct(out int start, out int length)
        {
            start = Start;
            length = Length;
        }
    }
}
