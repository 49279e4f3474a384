/*
 * Styled run of text: the string plus its color, highlight, font family, typeface, size, weight,
 * style, stretch, underline and strikethrough, superscript, baseline offset, character spacing and
 * case transform. Superscript is an integer rather than a flag, so it can hold more than on or
 * off.
 */
using Newtonsoft.Json;


namespace Quaratia.Mivitor.Graphics {
    internal class Run : Inline {

        public string Text { get; set; }
        public Color TextColor { get; set; }
        public Color Highlight { get; set; }
        public double Size { get; set; }
        public string Family { get; set; }
        public string Typeface { get; set; }
        public bool Underline { get; set; }
        public bool Strikethrough { get; set; }
        public int Superscript { get; set; }
        public double BaselineOffset { get; set; }
        public double CharacterSpacing { get; set; }
        public TextTransform Transform { get; set; }
        public FontWeight Weight { get; set; }
        public FontStyle Style { get; set; }
        public FontStretch Stretch { get; set; }
    }
}
