/*
 * Converts Mivitor graphics and text values into Quaratia platform drawing, text and layout types
 * through stateless extension methods. Most methods are one-to-one mappings, and enum values they
 * don't list fall back to a neutral default. Text takes a multi-step path. ToAxAttributedString
 * first decides whether run casing must be baked into the strings. It then normalises paragraph
 * line ends in place and maps each paragraph to runs by recursively flattening spans.
 * GetAxLetterCasing is its counterpart: it gives one casing for the whole string only when every
 * run shares one transform, which is exactly when the strings are left unchanged.
 */
#nullable enable
using System;
using System.Collections.Generic;
using Quaratia.Mivitor.Graphics;
using Quaratia.DocumentModel.Objects;
using Quaratia.Linq;
using Quaratia.Platform;
using Quaratia.Platform.Controls;
using Quaratia.Platform.Drawing;
using Drawing = Quaratia.Platform.Drawing;

namespace Quaratia.Mivitor.MivitorToRP
{
    internal static class IntermediateFormatExtensions
    {
        /// <summary>
        /// Line-end markers used by PrepareLineEndsForRP, both as a run's whole text and as a
        /// suffix of a run's text; a plain newline is the one it appends.
        /// </summary>
        private static readonly string[] LINE_END_SYMBOLS = ["\n", "\u2028"];

        /// <summary>
        /// Edge pins win over the fixed-width flag, because FixedWidth is reached only when neither
        /// left nor right is fixed. So left plus right plus fixed width yields Left | Right, and
        /// with nothing fixed the result is None.
        /// </summary>
        public static Position ToAxPinHorizontal(this ResizingConstraints resizingConstraints)
        {
            return resizingConstraints switch
            {
                { HasFixedLeft: true, HasFixedRight: false } => Position.Left,
                { HasFixedLeft: false, HasFixedRight: true } => Position.Right,
                { HasFixedLeft: true, HasFixedRight: true } => Position.Left | Position.Right,
                { HasFixedWidth: true } => Position.FixedWidth,
                _ => Position.None,
            };
        }

        /// <summary>
        /// Uses the same precedence as the horizontal case: top and bottom pins are checked first,
        /// and FixedHeight only when neither edge is fixed, so a fixed top with fixed height gives
        /// just Top.
        /// </summary>
        public static Position ToAxPinVertical(this ResizingConstraints resizingConstraints)
        {
            return resizingConstraints switch
            {
                { HasFixedTop: true, HasFixedBottom: false } => Position.Top,
                { HasFixedTop: false, HasFixedBottom: true } => Position.Bottom,
                { HasFixedTop: true, HasFixedBottom: true } => Position.Top | Position.Bottom,
                { HasFixedHeight: true } => Position.FixedHeight,
                _ => Position.None,
            };
        }

        public static Drawing.Rect ToAxRect(this Mivitor.Graphics.Rect rect)
        {
            return new(ToAxPoint(rect.Location), ToAxSize(rect.Size));
        }

        /// <summary>
        /// With no handles at all, the point is built through the shorter constructor as a plain
        /// corner. If only one handle is present, the missing one collapses onto the anchor To,
        /// giving that side a zero-length tangent.
        /// </summary>
        public static AxBezierPoint ToAxBezierPoint(this Mivitor.Graphics.BezierData bezierData, bool higherSegmentExists)
        {
            if ((null == bezierData.HigherHandle) && (null == bezierData.LowerHandle))
            {
                return new AxBezierPoint(ToAxPoint(bezierData.To), higherSegmentExists);
            }

            var lowerHandle = bezierData.LowerHandle ?? bezierData.To;
            var higherHandle = bezierData.HigherHandle ?? bezierData.To;

            return new AxBezierPoint(ToAxPoint(bezierData.To), ToAxPoint(lowerHandle), ToAxPoint(higherHandle), higherSegmentExists);
        }

        /// <summary>
        /// Straight segments carry no handles, so only the end point and the segment flag are
        /// passed on.
        /// </summary>
        public static AxBezierPoint ToAxBezierPoint(this Mivitor.Graphics.LineData bezierData, bool higherSegmentExists)
        {
            return new AxBezierPoint(ToAxPoint(bezierData.To), higherSegmentExists);
        }

        /// <summary>
        /// Only one shadow survives: the first enabled entry in array order. A null, empty or
        /// all-disabled array yields null rather than a disabled shadow.
        /// </summary>
        public static Drawing.Shadow? ToAxShadow(this Mivitor.Graphics.Shadow[]? shadows)
        {
            if (shadows.IsNullOrEmpty())
            {
                return null;
            }

            var shadow = shadows.FirstOrDefault(d => d.Enabled);
            if (null == shadow)
            {
                return null;
            }

            return shadow.ToAxShadow();
        }

        /// <summary>
        /// Color is assumed to be set here; the offset is split into its X and Y parts.
        /// </summary>
        public static Drawing.Shadow ToAxShadow(this Mivitor.Graphics.Shadow shadow)
        {
            return new Drawing.Shadow(shadow.Enabled, shadow.Offset.X, shadow.Offset.Y, shadow.Blur, shadow.Spread, shadow.Color!.ToAxColor());
        }

        /// <summary>
        /// If Radius is fractional, the int cast drops the fraction, so 2.9 becomes 2.
        /// </summary>
        public static Drawing.Blur ToAxBlur(this Mivitor.Graphics.Blur blur)
        {
            return new Drawing.Blur() { On = blur.Enabled, Radius = (int)blur.Radius };
        }

        /// <summary>
        /// Top maps to Near and Bottom to Far; any other value falls back to Near.
        /// </summary>
        public static AxStringAlignment ToAxStringAlignment(this VerticalAlignment verticalAlignment)
        {
            return verticalAlignment switch
            {
                VerticalAlignment.Top => AxStringAlignment.Near,
                VerticalAlignment.Center => AxStringAlignment.Center,
                VerticalAlignment.Bottom => AxStringAlignment.Far,
                _ => AxStringAlignment.Near,
            };
        }

        /// <summary>
        /// Justified is the only value with an alignment of its own; unknown values become Near, as
        /// Left does.
        /// </summary>
        public static AxStringAlignment ToAxStringAlignment(this StringHorizontalAlignment horizontalAlignment)
        {
            return horizontalAlignment switch
            {
                StringHorizontalAlignment.Left => AxStringAlignment.Near,
                StringHorizontalAlignment.Right => AxStringAlignment.Far,
                StringHorizontalAlignment.Center => AxStringAlignment.Center,
                StringHorizontalAlignment.Justified => AxStringAlignment.Justified,
                _ => AxStringAlignment.Near,
            };
        }

        public static Drawing.GradientStop ToAxGradientStop(this Mivitor.Graphics.GradientStop gradientStop)
        {
            return new Drawing.GradientStop(gradientStop.Offset, gradientStop.Color!.ToAxColor());
        }

        public static Drawing.Fill ToAxSolidFill(this Mivitor.Graphics.SolidFill fill)
        {
            return new Drawing.SolidFill(fill.Color!.ToAxColor());
        }

        /// <summary>
        /// Dispatches on the concrete gradient subtype. Angular gradients go through the linear
        /// conversion, and any other subtype returns null, so callers must cope with a missing
        /// fill.
        /// </summary>
        public static Drawing.Fill? ToAxGradientFill(this Mivitor.Graphics.GradientFill gradientFill, IRect rect)
        {
            return
                gradientFill is Mivitor.Graphics.LinearGradientFill linearGradientFill ? linearGradientFill.ToAxLinearGradientFill(rect) :
                gradientFill is Mivitor.Graphics.RadialGradientFill radialGradientFill ? radialGradientFill.ToAxRadialGradientFill(rect) :
                gradientFill is Mivitor.Graphics.AngularGradientFill angularGradientFill ? angularGradientFill.ToAxLinearGradientFill(rect) :
                (Drawing.Fill?)null;
        }

        /// <summary>
        /// Stops are sorted by Offset first, and OrderBy is stable, so equal offsets keep their
        /// source order. From becomes the gradient's Center and To its Axis1.
        /// </summary>
        public static Drawing.LinearGradientFill ToAxLinearGradientFill(this Mivitor.Graphics.GradientFill gradientFill, IRect rect)
        {
            var gradientStops = gradientFill.Stops.OrderBy(c => c.Offset).Select(c => c.ToAxGradientStop()).ToArray();
            var from = gradientFill.From.ToAxPoint();
            var to = gradientFill.To.ToAxPoint();
            return new Drawing.LinearGradientFill(gradientStops) { Center = from, Axis1 = to };
        }

        /// <summary>
        /// Axis2 is derived: it is a second axis at a right angle to From→To, whose length is
        /// EllipseLength times the length of the first axis.
        /// </summary>
        public static Drawing.RadialGradientFill ToAxRadialGradientFill(this Mivitor.Graphics.RadialGradientFill gradientFill, IRect rect)
        {
            var gradientStops = gradientFill.Stops.OrderBy(c => c.Offset).Select(c => c.ToAxGradientStop()).ToArray();
            var from = gradientFill.From.ToAxPoint();
            var to = gradientFill.To.ToAxPoint();
            var ellipseLenth = gradientFill.EllipseLength;
            // From and To are relative to the bounding rect. Multiplying by the rect size moves
            // them into absolute units, so the right angle below is taken in real space rather
            // than in a stretched unit square.
            Drawing.Point point1 = new(gradientFill.From.X * rect.Width, gradientFill.From.Y * rect.Height),
                  point2 = new(gradientFill.To.X * rect.Width, gradientFill.To.Y * rect.Height);
            // Example: rect 200×100, From (0.5, 0.5), To (1, 0.5), EllipseLength 0.5. That gives
            // point1 (100, 50) and point2 (200, 50), a difference of (100, 0), scaled to (50, 0),
            // rotated to (0, ±50) and offset to (100, 100) or (100, 0).
            Drawing.Point temp = ((point2 - point1) * ellipseLenth).Rotate90(true) + point1;
            // Dividing by the rect size brings the point back into the same relative space as
            // Center and Axis1, e.g. (100, 100) becomes (0.5, 1).
            var to2 = new Drawing.Point(temp.X / rect.Width, temp.Y / rect.Height);
            return new Drawing.RadialGradientFill { Stops = gradientStops, Center = from, Axis1 = to, Axis2 = to2 };
        }

        /// <summary>
        /// Alpha comes first in the argument order, as FromArgb expects.
        /// </summary>
        public static AxColor ToAxColor(this Mivitor.Graphics.Color color)
        {
            return AxColor.FromArgb(color.A, color.R, color.G, color.B);
        }

        public static Drawing.Point ToAxPoint(this Mivitor.Graphics.Point point)
        {
            return new Drawing.Point(point.X, point.Y);
        }

        /// <summary>
        /// Gives the midpoint of the rect; e.g. location (10, 20) with size (100, 40) gives (60,
        /// 40).
        /// </summary>
        public static Mivitor.Graphics.Point Center(this Mivitor.Graphics.Rect rect)
        {
            var x = rect.Location.X + (0.5 * rect.Size.Width);
            var y = rect.Location.Y + (0.5 * rect.Size.Height);
            return new Mivitor.Graphics.Point(x, y);
        }

        public static Drawing.Size ToAxSize(this Mivitor.Graphics.Size size)
        {
            return new Drawing.Size(size.Width, size.Height);
        }

        /// <summary>
        /// Returns null for a missing string or paragraph array. The casing decision is made before
        /// PrepareLineEndsForRP drops trailing line-end runs, so the transforms of those runs still
        /// count toward it.
        /// </summary>
        public static AxAttributedString? ToAxAttributedString(this AttributedString attributedString, double dpi)
        {
            if ((null == attributedString) || (null == attributedString.Paragraphs))
            {
                return null;
            }

            var shouldTransformStringsInPlace = ShouldTransformStringsInPlace(attributedString);

            // This changes the caller's paragraphs and run texts in place, so the source
            // AttributedString is altered by the conversion.
            PrepareLineEndsForRP(attributedString.Paragraphs);

            var paragraphs = attributedString.Paragraphs.Select(paragraph => paragraph.ToAxParagraph(dpi, shouldTransformStringsInPlace));
            return new AxAttributedString(paragraphs);
        }

        /// <summary>
        /// Loops over every paragraph except the last, so the final paragraph never gets a line end
        /// added; an empty or single-paragraph array is left as it is.
        /// </summary>
        private static void PrepareLineEndsForRP(Mivitor.Graphics.Paragraph[] paragraphs)
        {
            for (var i = 0; i < paragraphs.Length - 1; i++)
            {
                var paragraph = paragraphs[i];
                var inlines = paragraph.Inlines;
                // A last run whose entire text is a line-end marker is dropped. The range makes a
                // shortened copy, which is stored back into the paragraph below.
                if (inlines.LastOrDefault() is Run { Text: not null } run && LINE_END_SYMBOLS.Contains(run.Text))
                {
                    inlines = inlines[..^1];
                }

                // The new last run gets a newline unless its text already ends with a marker. E.g.
                // runs "Hello" and a lone newline become the single run "Hello" plus newline,
                // while "Hi" ending in U+2028 stays the same. A trailing Span or an empty
                // paragraph gets nothing appended.
                if (inlines.LastOrDefault() is Run run2 && !LINE_END_SYMBOLS.Any(run2.Text!.EndsWith))
                {
                    run2.Text += "\n";
                }

                paragraph.Inlines = inlines;
            }
        }

        /// <summary>
        /// Nested spans are flattened into one run sequence. Line spacing goes through
        /// AxFont.SizeIndependent with the same dpi used for run sizes.
        /// </summary>
        public static AxParagraph ToAxParagraph(this Mivitor.Graphics.Paragraph paragraph, double dpi, bool shouldTransformText)
        {
            return new(paragraph.Inlines.SelectMany(inline => inline.ToAxInline(dpi, shouldTransformText)))
            {
                LineSpacing = AxFont.SizeIndependent(paragraph.LineSpacing, dpi),
                HorizontalAlignment = paragraph.HorizontalAlignment.ToAxStringAlignment(),
                ListInfo = paragraph.TextListInfo.ToAxTextListInfo()
            };
        }

        /// <summary>
        /// Returns a sequence so a span can expand into many runs; inline types other than Run and
        /// Span yield nothing and are dropped from the output.
        /// </summary>
        public static IEnumerable<Platform.Inline> ToAxInline(this Mivitor.Graphics.Inline inline, double dpi, bool shouldTransformText)
        {
            switch (inline)
            {
                case Mivitor.Graphics.Run run:
                    return new[] { run.ToAxRun(dpi, shouldTransformText) };

                case Mivitor.Graphics.Span span:
                    return span.ToAxSpan(dpi, shouldTransformText);

                default:
                    return Array.Empty<Platform.Inline>();
            }
        }

        /// <summary>
        /// Recurses through ToAxInline, so spans nested to any depth flatten into their runs in
        /// document order.
        /// </summary>
        public static IEnumerable<Platform.Inline> ToAxSpan(this Mivitor.Graphics.Span span, double dpi, bool shouldTransformText)
        {
            return span.Inlines.SelectMany(inline => inline.ToAxInline(dpi, shouldTransformText));
        }

        public static AxRun ToAxRun(this Mivitor.Graphics.Run run, double dpi, bool shouldTransformText)
        {
            // Casing is baked into the text only when the caller's flag reports mixed transforms.
            // Otherwise the text keeps its source casing, and the whole string gets one
            // LetterCasing instead.
            return new(shouldTransformText ? TransformString(run.Text, run.Transform) : run.Text)
            {
                Typeface = run.ToAxFontProps(),
                Size = AxFont.SizeIndependent(run.Size, dpi),
                Underline = run.Underline,
                Color = run.TextColor.ToAxColor(),
                Strikethrough = run.Strikethrough,
                TextBaseline = ToTextBaseline(run.Superscript),
                CharacterSpacing = AxFont.SizeIndependent(run.CharacterSpacing, dpi)
            };
        }

        /// <summary>
        /// ToUpper and ToLower without arguments use the current culture, so results can differ
        /// between cultures; unknown transforms leave the string untouched.
        /// </summary>
        public static string TransformString(this string s, TextTransform transform)
        {
            return transform switch
            {
                TextTransform.None => s,
                TextTransform.Uppercase => s.ToUpper(),
                TextTransform.Lowercase => s.ToLower(),
                _ => s,
            };
        }

        /// <summary>
        /// Only the sign of superscript matters: 1 and 2 both give Superscript, -1 gives Subscript
        /// and 0 gives Normal.
        /// </summary>
        private static Baseline ToTextBaseline(int superscript)
        {
            if (superscript < 0)
            {
                return Baseline.Subscript;
            }

            if (superscript > 0)
            {
                return Baseline.Superscript;
            }

            return Baseline.Normal;
        }

        /// <summary>
        /// True only for mixed casing, e.g. Uppercase and None runs in one string. One shared
        /// transform, or no runs at all, returns false, and that case is covered by
        /// GetAxLetterCasing instead.
        /// </summary>
        private static bool ShouldTransformStringsInPlace(AttributedString attributedString)
        {
            var transforms = GetAllTransforms(attributedString.Paragraphs.SelectMany(c => c.Inlines));
            return transforms.Any() && !transforms.AllEqual();
        }

        /// <summary>
        /// The first run's transform is used only when all collected transforms are equal. Null
        /// input, no runs or mixed transforms all give Normal, because mixed casing is already
        /// baked into the run texts.
        /// </summary>
        public static LetterCasing GetAxLetterCasing(this AttributedString attributedString)
        {
            if ((null != attributedString) && (null != attributedString.Paragraphs))
            {
                var transforms = GetAllTransforms(attributedString.Paragraphs.SelectMany(c => c.Inlines));
                if (transforms.Any())
                {
                    var list = transforms.ToList();
                    if (list.AllEqual())
                    {
                        return list[0].ToAxLetterCasing();
                    }
                }
            }

            return LetterCasing.Normal;
        }

        /// <summary>
        /// Yields transforms lazily in document order, descending into spans depth first; inlines
        /// that are neither Run nor Span contribute nothing.
        /// </summary>
        public static IEnumerable<TextTransform> GetAllTransforms(this IEnumerable<Mivitor.Graphics.Inline> inlines)
        {
            foreach (var inline in inlines)
            {
                switch (inline)
                {
                    case Run run:
                        yield return run.Transform;
                        continue;
                    case Span span:
                        foreach (var transform in span.Inlines.GetAllTransforms())
                        {
                            yield return transform;
                        }
                        continue;
                    default:
                        continue;
                }
            }
        }

        public static LetterCasing ToAxLetterCasing(this TextTransform textTransform)
        {
            return textTransform switch
            {
                TextTransform.None => LetterCasing.Normal,
                TextTransform.Uppercase => LetterCasing.UpperCase,
                TextTransform.Lowercase => LetterCasing.LowerCase,
                _ => LetterCasing.Normal,
            };
        }

        public static Drawing.FontProps ToAxFontProps(this Run run)
        {
            // Weight and stretch are passed on as their numeric enum values rather than mapped
            // member by member.
            return new Drawing.FontProps(run.Family, run.Weight.ToAxFontWeight(), run.Style.ToAxFontStyle(), run.Stretch.ToAxFontStretch(), 0);
        }

        /// <summary>
        /// The result is the enum member's underlying number, passed through unchanged.
        /// </summary>
        public static int ToAxFontStretch(this FontStretch stretch)
        {
            return (int)stretch;
        }

        public static AxFontStyle ToAxFontStyle(this FontStyle fontStyle)
        {
            return fontStyle switch
            {
                FontStyle.Normal => AxFontStyle.Normal,
                FontStyle.Oblique => AxFontStyle.Oblique,
                FontStyle.Italic => AxFontStyle.Italic,
                _ => AxFontStyle.Normal,
            };
        }

        public static int ToAxFontWeight(this FontWeight weight)
        {
            return (int)weight;
        }

        /// <summary>
        /// Values not listed here fall back to None, so a LineEnding member that isn't mapped
        /// renders without an arrow.
        /// </summary>
        public static ArrowStyle ToAxArrowStyle(this LineEnding lineEnding)
        {
            return lineEnding switch
            {
                LineEnding.None => ArrowStyle.None,
                LineEnding.ReverseCrow => ArrowStyle.ReverseCrowsFoot,
                LineEnding.FilledTriangle => ArrowStyle.FilledTriangle,
                LineEnding.SkinnyTriangle => ArrowStyle.SkinnyTriangle,
                LineEnding.Diamond => ArrowStyle.FilledDiamond,
                LineEnding.CrossBar => ArrowStyle.Bar,
                LineEnding.HalfReverseCrow => ArrowStyle.HalfReverseCrowsFoot,
                LineEnding.CurvedReverseCrow => ArrowStyle.CurvedReverseCrowsFoot,
                LineEnding.DoubleReverseCrow => ArrowStyle.TwoReverseCrowsFoot,
                LineEnding.Crow => ArrowStyle.CrowsFoot,
                LineEnding.DoubleFilledTriangle => ArrowStyle.DoubleFilledTriangle,
                LineEnding.HollowTriangle => ArrowStyle.HollowTriangle,
                LineEnding.DoubleHollowTriangle => ArrowStyle.DoubleHollowTriangle,
                LineEnding.DoubleCrossBar => ArrowStyle.TwoBars,
                LineEnding.SlantedBar => ArrowStyle.SlantedBar,
                LineEnding.TBar => ArrowStyle.TBar,
                LineEnding.HollowDiamond => ArrowStyle.HollowDiamond,
                LineEnding.FilledCircle => ArrowStyle.FilledCircle,
                LineEnding.HollowCircle => ArrowStyle.HollowCircle,
                LineEnding.FilledSquare => ArrowStyle.FilledSquare,
                LineEnding.HollowSquare => ArrowStyle.HollowSquare,
                LineEnding.CrowHollowCircle => ArrowStyle.CrowsFootAndHollowCircle,
                LineEnding.CrossBarHollowCircle => ArrowStyle.BarAndHollowCircle,
                LineEnding.DrowCrossBar => ArrowStyle.DoubleBar,
                LineEnding.TBarReverseCrow => ArrowStyle.TBarReverseCrow,
                LineEnding.LargeHollowTriangle => ArrowStyle.LargeHollowTriangle,
                LineEnding.LargeFilledTriangle => ArrowStyle.LargeFilledTriangle,
                LineEnding.LargeHollowDiamond => ArrowStyle.LargeHollowDiamond,
                LineEnding.LargeFilledDiamond => ArrowStyle.LargeFilledDiamond,
                _ => ArrowStyle.None,
            };
        }

        /// <summary>
        /// A missing list info maps to the shared DEFAULT value rather than a new instance.
        /// </summary>
        public static ObjectPersistanceContext.TextListInfo ToAxTextListInfo(this TextListInfo? listInfo)
        {
            return listInfo is not null ? new()
            {
                IndentLevel = listInfo.IndentLevel,
                ListType = listInfo.ListType.ToAxListType()
            } : ObjectPersistanceContext.TextListInfo.DEFAULT;
        }

        public static ObjectPersistanceContext.TextListType ToAxListType(this TextListType listType)
        {
            return ObjectPersistanceContext.TextListType.None;
        }

        /// <summary>
        /// Each axis is mapped separately, and an unknown value on either axis becomes Near.
        /// </summary>
        public static LayoutAlignmentInfo ToLayoutAlignmentInfo(this Alignment alignment)
        {
            var x = alignment.Horizontal.ToAxLayoutAlignment();
            var y = alignment.Vertical.ToAxLayoutAlignment();
            return new LayoutAlignmentInfo(x, y);
        }

        public static LayoutAlignment ToAxLayoutAlignment(this HorizontalAlignment alignment)
        {
            return alignment switch
            {
                HorizontalAlignment.Left => LayoutAlignment.Near,
                HorizontalAlignment.Center => LayoutAlignment.Center,
                HorizontalAlignment.Right => LayoutAlignment.Far,
                _ => LayoutAlignment.Near,
            };
        }

        public static LayoutAlignment ToAxLayoutAlignment(this VerticalAlignment alignment)
        {
            return alignment switch
            {
                VerticalAlignment.Top => LayoutAlignment.Near,
                VerticalAlignment.Center => LayoutAlignment.Center,
                VerticalAlignment.Bottom => LayoutAlignment.Far,
                _ => LayoutAlignment.Near,
            };
        }

        /// <summary>
        /// Unknown fill types become None, meaning the image is not repeated.
        /// </summary>
        public static ImageRepeat ToAxImageRepeat(this PatternFillType patternFillType)
        {
            return patternFillType switch
            {
                PatternFillType.None => ImageRepeat.None,
                PatternFillType.Repeat => ImageRepeat.Both,
                PatternFillType.RepeatX => ImageRepeat.HorizontalOnly,
                PatternFillType.RepeatY => ImageRepeat.VerticalOnly,
                PatternFillType.StretchCover => ImageRepeat.Cover,
                PatternFillType.StretchContain => ImageRepeat.Contain,
                PatternFillType.Stretch => ImageRepeat.Stretch,
                _ => ImageRepeat.None,
            };
        }

        /// <summary>
        /// Unspecified and unknown rules both become Inherit.
        /// </summary>
        public static Drawing.FillRuleSvg ToAxFillRule(this WindingRule windingRule)
        {
            return windingRule switch
            {
                WindingRule.EvenOdd => Drawing.FillRuleSvg.EvenOdd,
                WindingRule.NonZero => Drawing.FillRuleSvg.NonZero,
                WindingRule.Unspecified => Drawing.FillRuleSvg.Inherit,
                _ => Drawing.FillRuleSvg.Inherit,
            };
        }

        /// <summary>
        /// An unknown side maps to Guid.Empty rather than to one of the four connector points.
        /// </summary>
        public static Guid ToAxConnectorPoint(this Side side)
        {
            var guid = side switch
            {
                Side.Top => ConnectorPoint.TOPGUID,
                Side.Right => ConnectorPoint.RIGHTGUID,
                Side.Bottom => ConnectorPoint.BOTTOMGUID,
                Side.Left => ConnectorPoint.LEFTGUID,
                _ => Guid.Empty,
            };
            return guid;
        }

        /// <summary>
        /// Unknown connector types fall back to Rounded, the same result as the Rounded case.
        /// </summary>
        public static Platform.ConnectorType ToAxConnectorType(this Mivitor.Graphics.ConnectorType connectorType)
        {
            var result = connectorType switch
            {
                Mivitor.Graphics.ConnectorType.Rounded => Platform.ConnectorType.Rounded,
                Mivitor.Graphics.ConnectorType.Sharp => Platform.ConnectorType.Sharp,
                Mivitor.Graphics.ConnectorType.Line => Platform.ConnectorType.StraightLine,
                Mivitor.Graphics.ConnectorType.Curved => Platform.ConnectorType.Curved,
                _ => Platform.ConnectorType.Rounded,
            };
            return result;
        }
    }
}
