// Stand-in for the desktop application's text measuring (not in this repository). There is no
// text renderer here: a line is taken as 0.55 em per character, wrapped at the given width, and
// each line as 1.2 em high (1 em with LineHeightOptions.Minimal).
using System;
using Quaratia.Platform.Drawing;

namespace Quaratia.Platform.RichTextServices
{
    public partial class RichTextGraphics
    {
        public static Size MeasureString(string text, AxFont font, LineHeightOptions lineHeight, double width, bool singleParagraph)
        {
            double em = font?.Size ?? 13;
            double lineWidth = (text ?? "").Length * em * 0.55;
            int lines = Math.Max(1, (int)Math.Ceiling(lineWidth / Math.Max(width, em)));
            double lineHeightFactor = lineHeight == LineHeightOptions.Minimal ? 1 : 1.2;
            return new Size(Math.Min(lineWidth, width), lines * em * lineHeightFactor);
        }
    }
}
