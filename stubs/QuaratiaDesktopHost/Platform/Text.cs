// Stand-in for the desktop application's rich text model (not in this repository): attributed
// strings made of paragraphs of styled runs, as the vector-scene converter (023) builds and reads
// them.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Quaratia.Platform.Drawing;
using Quaratia.ObjectPersistanceContext;

namespace Quaratia.Platform
{
    public abstract partial class Inline
    {
    }

    public partial class AxRun : Inline
    {
        public AxRun(string text)
        {
            Text = text;
        }

        public AxRun(string text, FontProps typeface) : this(text)
        {
            if (typeface != null)
                Typeface = typeface;
        }

        public string Text { get; set; }
        public FontProps Typeface { get; set; } = new FontProps("Arial", 400, AxFontStyle.Normal, 5, 0);
        public double Size { get; set; } = 13;
        public AxColor Color { get; set; } = AxColor.Black;
        public bool Underline { get; set; }
        public bool Strikethrough { get; set; }
        public Baseline TextBaseline { get; set; }
        public double CharacterSpacing { get; set; }

        public int Weight
        {
            get { return Typeface.Weight; }
            set { Typeface = new FontProps(Typeface.Family, value, Typeface.Style, Typeface.Stretch, Typeface.Decorations); }
        }

        public AxFontStyle Style
        {
            get { return Typeface.Style; }
            set { Typeface = new FontProps(Typeface.Family, Typeface.Weight, value, Typeface.Stretch, Typeface.Decorations); }
        }
    }

    public partial class AxSpan : Inline
    {
        public AxSpan(IEnumerable<Inline> inlines)
        {
            Inlines = new List<Inline>(inlines);
        }

        public List<Inline> Inlines { get; }
    }

    public partial class AxParagraph
    {
        public AxParagraph(IEnumerable<Inline> inlines)
        {
            Inlines = new List<Inline>(inlines);
        }

        public AxParagraph(params Inline[] inlines) : this((IEnumerable<Inline>)inlines)
        {
        }

        public List<Inline> Inlines { get; }
        public AxStringAlignment HorizontalAlignment { get; set; }
        /// <summary>0 means the line spacing follows the font.</summary>
        public double LineSpacing { get; set; }
        public TextListInfo ListInfo { get; set; } = TextListInfo.DEFAULT;
    }

    /// <summary>
    /// Text is the runs' text put together; paragraphs end in a line end except the last. A string
    /// made from plain text gets one run per line when its paragraphs are first read.
    /// </summary>
    public partial class AxAttributedString
    {
        private List<AxParagraph> _Paragraphs;

        public AxAttributedString(IEnumerable<AxParagraph> paragraphs)
        {
            _Paragraphs = new List<AxParagraph>(paragraphs);
            var text = new StringBuilder();
            foreach (var paragraph in _Paragraphs)
                foreach (var run in RunsOf(paragraph.Inlines))
                    text.Append(run.Text);
            Text = text.ToString();
        }

        public AxAttributedString(params AxParagraph[] paragraphs) : this((IEnumerable<AxParagraph>)paragraphs)
        {
        }

        public List<AxParagraph> Paragraphs
        {
            get
            {
                if (_Paragraphs == null)
                {
                    var lines = Text.Split('\n');
                    _Paragraphs = lines.Select((line, i) => new AxParagraph(new AxRun(i < lines.Length - 1 ? line + "\n" : line))).ToList();
                }
                return _Paragraphs;
            }
        }
    }
}

namespace Quaratia.ObjectPersistanceContext
{
    public partial struct TextListInfo
    {
        public static readonly TextListInfo DEFAULT = new TextListInfo();

        public int IndentLevel { get; set; }
        public TextListType ListType { get; set; }
        public string ListChar { get; set; }
    }
}
