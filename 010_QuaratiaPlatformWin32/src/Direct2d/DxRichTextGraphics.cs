// Written for the build: the DirectWrite rich text graphics of this platform is not in this
// repository. A plain stand-in with the members its callers use: a paragraph's size is taken from its
// DirectWrite layout at the given width, the baseline adjustment from the layout's line metrics, and a
// text storage's paragraphs are drawn from their own layouts through DxTextRenderer; laying out whole
// attributed strings is the application's text renderer and is not rebuilt here.
using System.Linq;
using Quaratia.Platform.Drawing;
using Quaratia.Platform.RichTextServices;
using Quaratia.Platform.Win32.Direct2d.Text;
using SharpDX.DirectWrite;
using Rect = Quaratia.Platform.Drawing.Rect;
using Size = Quaratia.Platform.Drawing.Size;

namespace Quaratia.Platform.Win32.Direct2d
{
    public class DxRichTextGraphics : RichTextGraphics
    {
        public DxRichTextGraphics(AxAttrStringRenderData renderData, LineHeightOptions lineHeight)
        {
            RenderData = renderData;
            LineHeight = lineHeight;
        }

        public AxAttrStringRenderData RenderData { get; }
        public LineHeightOptions LineHeight { get; }

        /// <summary>The text's size at the width, from a plain DirectWrite layout of the text in its font.</summary>
        public Rect GetSizeAndBounds(double width)
        {
            var font = RenderData.Font;
            using (var format = new TextFormat(Dx.DWrite.Factory, font?.Family ?? FontProps.DEFAULT_FONT_NAME, (float)(font?.Size ?? 13)))
            using (var layout = new TextLayout(Dx.DWrite.Factory, RenderData.Text ?? "", format, (float)width, float.MaxValue))
            {
                var metrics = layout.Metrics;
                return new Rect(0, 0, metrics.WidthIncludingTrailingWhitespace, metrics.Height);
            }
        }

        public static void UpdateParagraphSize(DxParagraph paragraph, float width)
        {
            if (paragraph?.Layout == null) return;
            paragraph.Layout.MaxWidth = width;
            var metrics = paragraph.Layout.Metrics;
            paragraph.ComputedSize = new Size(metrics.WidthIncludingTrailingWhitespace, metrics.Height);
        }

        /// <summary>The offset that puts the first line's text in the middle of its line box.</summary>
        public static float AdjustForBaseline(TextLayout layout, bool defaultSpacing, out ShuntedLineMetrics[] metrics)
        {
            var lines = layout.GetLineMetrics();
            metrics = lines.Select(line => new ShuntedLineMetrics { Metrics = line }).ToArray();
            var first = lines.FirstOrDefault();
            return defaultSpacing ? 0f : (first.Height - first.Baseline) / 2f;
        }

        /// <summary>
        /// Draws the paragraphs one under another, their block placed in the area by the vertical
        /// alignment. Paragraphs wholly outside the visible rect are skipped; with lastLineEllipsis the
        /// paragraph crossing the area's bottom is cut there with an ellipsis and nothing below is drawn.
        /// </summary>
        public static void RenderParagraphs(SharpDX.Direct2D1.DeviceContext context, DxTextStorage storage, Rect area, AxStringAlignment verticalAlignment, bool lastLineEllipsis, Rect visibleRect)
        {
            var last = storage.LastParagraph;
            var free = area.Height - (last.ComputedOffsetY + last.ComputedSize.Height);
            var top = area.Y + (verticalAlignment == AxStringAlignment.Center ? free / 2 : verticalAlignment == AxStringAlignment.Far ? free : 0);
            using (var renderer = DxTextRenderer.Create(context))
            {
                renderer.ClipRect = visibleRect;
                foreach (var paragraph in storage.Paragraphs)
                {
                    var y = top + paragraph.ComputedOffsetY;
                    if (y > visibleRect.Bottom || (lastLineEllipsis && y >= area.Bottom)) break;
                    if (y + paragraph.ComputedSize.Height < visibleRect.Y) continue;
                    var x = (float)(area.X + paragraph.ListInfo.IndentPixels);
                    var layout = paragraph.Layout;
                    if (!lastLineEllipsis || y + paragraph.ComputedSize.Height <= area.Bottom)
                    {
                        layout.Draw(renderer, x, (float)y);
                        continue;
                    }

                    // The layout is the paragraph's own, so its height and trimming are put back after the cut draw.
                    var maxHeight = layout.MaxHeight;
                    layout.GetTrimming(out var trimming, out var sign);
                    using (var ellipsis = new EllipsisTrimming(Dx.DWrite.Factory, layout))
                    {
                        layout.MaxHeight = (float)(area.Bottom - y);
                        layout.SetTrimming(new Trimming { Granularity = TrimmingGranularity.Character }, ellipsis);
                        layout.Draw(renderer, x, (float)y);
                    }
                    layout.SetTrimming(trimming, sign);
                    sign?.Dispose();
                    layout.MaxHeight = maxHeight;
                    break;
                }
            }
        }
    }
}
