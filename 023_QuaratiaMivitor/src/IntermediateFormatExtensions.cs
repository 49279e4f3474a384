/*
 * Converts Mivitor graphics values (rects, points, colors, Bézier and line path data, shadows,
 * solid and gradient fills, attributed text, font properties, line endings, alignments and pattern
 * fill types) into their Quaratia platform drawing counterparts, as extension methods. Most
 * members are field copies or enum switches that fall back to a default member for unmatched
 * values. Text flows from ToAxAttributedString through ToAxParagraph and ToAxInline down to
 * ToAxRun and ToAxSpan. One in-place-transform flag is decided once at the top and passed down
 * through every level. GetAxLetterCasing walks the same runs with GetAllTransforms to pick one
 * casing for the whole string instead.
 */
using System.Collections.Generic;
using Quaratia.Mivitor.Graphics;
using Quaratia.Platform;
using Quaratia.Platform.Controls;
using Quaratia.Platform.Drawing;
using Quaratia.Platform.ObjectPersistanceContext;
using Quaratia.Linq;
using AxFontStretch = Quaratia.Mivitor.Graphics.FontStretch;
using AxFontStyle = Quaratia.Platform.AxFontStyle;
using AxRect = Quaratia.Platform.Drawing.Rect;
using AxSize = Quaratia.Platform.Drawing.Size;
using AxStringAlignment = Quaratia.Platform.AxStringAlignment;
using AxPoint = Quaratia.Platform.Drawing.Point;
using Fill = Quaratia.Platform.Drawing.Fill;
using FontStyle = Quaratia.Mivitor.Graphics.FontStyle;
using GradientStop = Quaratia.Platform.Drawing.GradientStop;
using HorizontalAlignment = Quaratia.Mivitor.Graphics.HorizontalAlignment;
using LinearGradientFill = Quaratia.Platform.Drawing.LinearGradientFill;
using RadialGradientFill = Quaratia.Platform.Drawing.RadialGradientFill;
using Shadow = Quaratia.Platform.Drawing.Shadow;
using TextListInfo = Quaratia.Platform.ObjectPersistanceContext.TextListInfo;
using TextListType = Quaratia.Platform.ObjectPersistanceContext.TextListType;
using VerticalAlignment = Quaratia.Mivitor.Graphics.VerticalAlignment;


namespace Quaratia.Mivitor
{
    public static class IntermediateFormatExtensions
    {
        public static AxRect ToAxRect(this Quaratia.Mivitor.Graphics.Rect rect)
        {
            return new AxRect(rect.Location.ToAxPoint(), rect.Size.ToAxSize());
        }

        /// <summary>
        /// A point with neither handle becomes a plain corner point. If only one handle is set, the
        /// missing one collapses onto the end point To. For example, LowerHandle (2,3) with no
        /// HigherHandle and To (5,5) yields handles (2,3) and (5,5).
        /// </summary>
        public static AxBezierPoint ToAxBezierPoint(this BezierData bezierData, bool higherSegmentExists)
        {
            if (!bezierData.HigherHandle.HasValue && !bezierData.LowerHandle.HasValue)
            {
                return new AxBezierPoint(bezierData.To.ToAxPoint(), higherSegmentExists);
            }

            var lowerHandle = bezierData.LowerHandle ?? bezierData.To;
            var higherHandle = bezierData.HigherHandle ?? bezierData.To;
            return new AxBezierPoint(bezierData.To.ToAxPoint(), lowerHandle.ToAxPoint(), higherHandle.ToAxPoint(), higherSegmentExists);
        }

        /// <summary>
        /// Line data carries only an end point, so it always yields a handle-less point, the same
        /// shape as the no-handle branch of the Bézier overload.
        /// </summary>
        public static AxBezierPoint ToAxBezierPoint(this LineData bezierData, bool higherSegmentExists)
        {
            return new AxBezierPoint(bezierData.To.ToAxPoint(), higherSegmentExists);
        }

        /// <summary>
        /// Returns null when there are no shadows or none of them is enabled. Otherwise only the
        /// first enabled shadow is converted, so any later enabled shadows are dropped.
        /// </summary>
        public static Shadow ToAxShadow(this Graphics.Shadow[] shadows)
        {
            if (shadows.IsNullOrEmpty())
                return null;

            var shadow = shadows.FirstOrDefault(d => d.Enabled);
            if (shadow == null)
                return null;

            return shadow.ToAxShadow();
        }

        public static Shadow ToAxShadow(this Graphics.Shadow shadow)
        {
            // Copies Enabled as well, so a disabled shadow passed straight to this overload still
            // converts. The offset vector is split into its X and Y parts.
            return new Shadow(shadow.Enabled, shadow.Offset.X, shadow.Offset.Y, shadow.Blur, shadow.Spread, shadow.Color.ToAxColor());
        }

        /// <summary>
        /// Vertical text placement maps Top to Baseline, Center to TextCenter and Bottom to
        /// TextBaseline. Any other value falls back to Baseline, the same result as Top.
        /// </summary>
        public static AxStringAlignment ToAxStringAlignment(this VerticalAlignment verticalAlignment)
        {
            switch (verticalAlignment)
            {
                case VerticalAlignment.Top:
                    return AxStringAlignment.Baseline;

                case VerticalAlignment.Center:
                    return AxStringAlignment.TextCenter;

                case VerticalAlignment.Bottom:
                    return AxStringAlignment.TextBaseline;

                default:
                    return AxStringAlignment.Baseline;
            }
        }

        /// <summary>
        /// Left, Center, Right and Justified map to Near, Center, Far and Justified, and any other
        /// value becomes Near.
        /// </summary>
        public static AxStringAlignment ToAxStringAlignment(this StringHorizontalAlignment horizontalAlignment)
        {
            switch (horizontalAlignment)
            {
                case StringHorizontalAlignment.Left:
                    return AxStringAlignment.Near;
                case StringHorizontalAlignment.Center:
                    return AxStringAlignment.Center;
                case StringHorizontalAlignment.Right:
                    return AxStringAlignment.Far;
                case StringHorizontalAlignment.Justified:
                    return AxStringAlignment.Justified;
                default:
                    return AxStringAlignment.Near;
            }
        }

        public static GradientStop ToAxGradientStop(this Graphics.GradientStop gradientStop)
        {
            return new GradientStop(gradientStop.Offset, gradientStop.Color.ToAxColor());
        }

        /// <summary>
        /// Returns the base Fill type so callers can treat solid and gradient results alike.
        /// </summary>
        public static Fill ToAxSolidFill(this Graphics.SolidFill fill)
        {
            return new global::Quaratia.Platform.Drawing.SolidFill(fill.Color.ToAxColor());
        }

        /// <summary>
        /// Dispatches on the runtime subtype of the fill. An angular gradient is converted as a
        /// linear gradient between its From and To points. Any other subtype yields null, so
        /// callers must handle a null fill.
        /// </summary>
        public static Fill ToAxGradientFill(this Graphics.GradientFill gradientFill, IRect rect)
        {
            switch (gradientFill)
            {
                case Graphics.LinearGradientFill linear:
                    return linear.ToAxLinearGradientFill(rect);
                case Graphics.RadialGradientFill radial:
                    return radial.ToAxRadialGradientFill(rect);
                case Graphics.AngularGradientFill angular:
                    return angular.ToAxLinearGradientFill(rect);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Stops are sorted by Offset before conversion, so source stops given out of order still
        /// produce an ascending ramp. From becomes Center and To becomes Axis1, both kept in the
        /// fill's own coordinates.
        /// </summary>
        public static LinearGradientFill ToAxLinearGradientFill(this Graphics.GradientFill gradientFill, IRect rect) =>
            new LinearGradientFill(gradientFill.Stops.OrderBy(c => c.Offset).Select(c => c.ToAxGradientStop()).ToArray())
            {
                Center = gradientFill.From.ToAxPoint(),
                Axis1 = gradientFill.To.ToAxPoint()
            };

        public static RadialGradientFill ToAxRadialGradientFill(this Graphics.RadialGradientFill gradientFill, IRect rect)
        {
            // Stops are sorted by offset here too, so linear and radial fills order their ramps
            // the same way.
            var rgb = gradientFill.Stops.OrderBy(c => c.Offset).Select(c => c.ToAxGradientStop()).ToArray();

            // Center and Axis1 are copied unscaled, but Axis2 has to be derived below.
            var center = gradientFill.From.ToAxPoint();
            var axis1 = gradientFill.To.ToAxPoint();

            var ellipseLength = gradientFill.EllipseLength;
            // From and To are scaled into pixel space first. A 90-degree turn made in normalized
            // units would no longer be perpendicular once the rect stretches width and height
            // unequally.
            var from = new AxPoint(gradientFill.From.X * rect.Width, gradientFill.From.Y * rect.Height);
            var to = new AxPoint(gradientFill.To.X * rect.Width, gradientFill.To.Y * rect.Height);
            // The From-to-To vector is scaled by EllipseLength, turned 90 degrees and added back
            // to From. Example: on a 200x100 rect, From (0.5,0.5) and To (1,0.5) become (100,50)
            // and (200,50). With EllipseLength 0.5 the vector (100,0) shrinks to length 50 and
            // turns vertical.
            var end = ((to - from) * ellipseLength).Rotate90(isRight: true) + from;
            // Dividing by the rect size returns the end point to normalized units. In the example,
            // the 50-pixel vertical offset becomes 0.5 of the height, where the same pixels
            // horizontally would be only 0.25.
            var axis2 = new AxPoint(end.X / rect.Width, end.Y / rect.Height);

            return new RadialGradientFill()
            {
                Stops = rgb,
                Center = center,
                Axis1 = axis1,
                Axis2 = axis2
            };
        }

        /// <summary>
        /// FromArgb takes alpha first, then red, green and blue.
        /// </summary>
        public static AxColor ToAxColor(this Graphics.Color color) => AxColor.FromArgb(color.A, color.R, color.G, color.B);

        public static AxPoint ToAxPoint(this Graphics.Point point)
        {
            return new AxPoint(point.X, point.Y);
        }

        /// <summary>
        /// Midpoint is the location plus half the size on each axis. For example, location (10,20)
        /// with size 100x50 gives (60,45).
        /// </summary>
        public static Graphics.Point Center(this Graphics.Rect rect)
        {
            var centerX = rect.Location.X + ((1.0 / 2.0) * rect.Size.Width);
            var centerY = rect.Location.Y + ((1.0 / 2.0) * rect.Size.Height);
            return new Graphics.Point(centerX, centerY);
        }

        public static AxSize ToAxSize(this Graphics.Size size)
        {
            return new AxSize(size.Width, size.Height);
        }

        /// <summary>
        /// Returns null for a missing string or a missing paragraph list. The in-place flag is
        /// computed once from all runs, so every paragraph is converted with the same choice.
        /// </summary>
        public static AxAttributedString ToAxAttributedString(this Graphics.AttributedString attributedString, double dpi)
        {
            if (attributedString == null || attributedString.Paragraphs == null)
                return null;

            var shouldTransformStringsInPlace = ShouldTransformStringsInPlace(attributedString);
            return new AxAttributedString(
                attributedString.Paragraphs.Select(paragraph => paragraph.ToAxParagraph(dpi, shouldTransformStringsInPlace)));
        }

        public static AxParagraph ToAxParagraph(this Graphics.Paragraph paragraph, double dpi, bool shouldTransformText)
        {
            return new AxParagraph(
                paragraph.Inlines.Select(inline => inline.ToAxInline(dpi, shouldTransformText)))
            {
                // Line spacing, run size and character spacing all go through
                // AxFont.SizeIndependent with the same dpi.
                LineSpacing = AxFont.SizeIndependent(paragraph.LineSpacing, dpi),
                HorizontalAlignment = paragraph.HorizontalAlignment.ToAxStringAlignment(),
                ListInfo = paragraph.TextListInfo.ToAxTextListInfo()
            };
        }

        /// <summary>
        /// Any inline that is neither Run nor Span becomes an empty run, so it adds no text.
        /// </summary>
        public static Platform.Inline ToAxInline(this Graphics.Inline inline, double dpi, bool shouldTransformText)
        {
            switch (inline)
            {
                case Graphics.Run run:
                    return run.ToAxRun(dpi, shouldTransformText);
                case Graphics.Span span:
                    return span.ToAxSpan(dpi, shouldTransformText);
                default:
                    return new AxRun("");
            }
        }

        /// <summary>
        /// A span's children are converted recursively with the same dpi and flag, and their
        /// results are gathered into an AxParagraph.
        /// </summary>
        public static AxSpan ToAxSpan(this Graphics.Span span, double dpi, bool shouldTransformText)
        {
            return new AxParagraph(
                span.Inlines.Select(inline => inline.ToAxInline(dpi, shouldTransformText)));
        }

        /// <summary>
        /// When all transforms agree, the flag is false and the text is left as written, and
        /// GetAxLetterCasing then returns that one casing. When they differ, GetAxLetterCasing
        /// returns None and each run's casing is baked into its text here instead.
        /// </summary>
        public static AxRun ToAxRun(this Graphics.Run run, double dpi, bool shouldTransformText)
        {
            return new AxRun(shouldTransformText ? run.Text.TransformString(run.Transform) : run.Text)
            {
                Typeface = run.ToAxFontProps(),
                Size = AxFont.SizeIndependent(run.Size, dpi),
                Underline = run.Underline,
                Color = run.TextColor.ToAxColor(),
                Strikethrough = run.Strikethrough,
                TextBaseline = ToTextBaseline(run.Superscript),
                CharacterSpacing = AxFont.SizeIndependent(run.CharacterSpacing, dpi),
            };
        }

        /// <summary>
        /// ToUpper and ToLower use the current culture. None and any unlisted transform return the
        /// string unchanged.
        /// </summary>
        public static string TransformString(this string s, TextTransform transform)
        {
            switch (transform)
            {
                case TextTransform.None:
                    return s;
                case TextTransform.Uppercase:
                    return s.ToUpper();
                case TextTransform.Lowercase:
                    return s.ToLower();
                default:
                    return s;
            }
        }

        /// <summary>
        /// Only the sign of superscript matters: 1 and 2 both give Superscript, -3 gives Subscript
        /// and 0 gives Baseline.
        /// </summary>
        private static Baseline ToTextBaseline(int superscript)
        {
            if (superscript < 0)
                return Baseline.Subscript;
            if (superscript > 0)
                return Baseline.Superscript;
            return Baseline.Baseline;
        }

        private static bool ShouldTransformStringsInPlace(Graphics.AttributedString attributedString)
        {
            // GetAllTransforms is a lazy iterator, so Any and AllEqual each walk the inlines
            // again. Example: None and Uppercase give true, Uppercase twice gives false, and a
            // string with no runs gives false.
            var transforms = attributedString.Paragraphs.SelectMany(c => c.Inlines, false).GetAllTransforms();

            // If there are any transforms that aren't the same transform (i.e., some are lowercase some are none)
            return transforms.Any() && !transforms.AllEqual();
        }

        /// <summary>
        /// Gets the axText LetterCasing that should be applied to the entire string to recreate the Mivitor string.
        /// If any transforms are specifically defined per-run and are not consistent, then LetterCasing.None will be returned.
        /// </summary>
        public static LetterCasing GetAxLetterCasing(this Graphics.AttributedString attributedString)
        {
            // A null string or a null paragraph list gives None, and so does a string with no
            // runs.
            if (attributedString != null && attributedString.Paragraphs != null)
            {
                var transforms = attributedString.Paragraphs.SelectMany(c => c.Inlines, false).GetAllTransforms();
                if (transforms.Any())
                {
                    // Copying to a list makes the iterator run once and lets the first element be
                    // indexed. Example: Uppercase and Uppercase give Upper.
                    var transformsList = transforms.ToList();
                    if (transformsList.AllEqual())
                    {
                        return transformsList[0].ToAxLetterCasing();
                    }
                }
            }
            return LetterCasing.None;
        }

        /// <summary>
        /// Walks the inlines depth first, descending into spans recursively, so nested runs are
        /// yielded in document order. Inlines of any other type contribute nothing.
        /// </summary>
        public static IEnumerable<TextTransform> GetAllTransforms(this IEnumerable<Graphics.Inline> inlines)
        {
            foreach (var inline in inlines)
            {
                switch (inline)
                {
                    case Graphics.Run run:
                        yield return run.Transform;
                        break;
                    case Graphics.Span span:
                        foreach (var textTransform in span.Inlines.GetAllTransforms())
                        {
                            yield return textTransform;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Any unlisted transform gives LetterCasing.None, the same as TextTransform.None.
        /// </summary>
        public static LetterCasing ToAxLetterCasing(this TextTransform textTransform)
        {
            switch (textTransform)
            {
                case TextTransform.None:
                    return LetterCasing.None;
                case TextTransform.Uppercase:
                    return LetterCasing.Upper;
                case TextTransform.Lowercase:
                    return LetterCasing.Lower;
                default:
                    return LetterCasing.None;
            }
        }

        public static FontProps ToAxFontProps(this Graphics.Run run)
        {
            // Weight and stretch pass as their integer enum values, and style goes through the
            // ToAxFontStyle switch.
            return new FontProps(run.Family, run.Weight.ToAxFontWeight(), run.Style.ToAxFontStyle(), run.Stretch.ToAxFontStretch());
        }

        public static int ToAxFontStretch(this AxFontStretch stretch)
        {
            // Returns the raw numeric value of the enum, so the platform receives the same number
            // the Mivitor stretch holds.
            return (int)stretch;
        }

        /// <summary>
        /// Normal, Oblique and Italic map by name, and any other value becomes Normal.
        /// </summary>
        public static AxFontStyle ToAxFontStyle(this FontStyle fontStyle)
        {
            switch (fontStyle)
            {
                case FontStyle.Normal:
                    return AxFontStyle.Normal;
                case FontStyle.Oblique:
                    return AxFontStyle.Oblique;
                case FontStyle.Italic:
                    return AxFontStyle.Italic;
                default:
                    return AxFontStyle.Normal;
            }
        }

        public static int ToAxFontWeight(this Graphics.FontWeight weight)
        {
            // Returns the enum's numeric value unchanged.
            return (int)weight;
        }

        /// <summary>
        /// Maps each line ending to an arrow style one case at a time. None and any value not
        /// listed convert to ArrowStyle.None, so a new LineEnding member gets no arrow until a case
        /// is added.
        /// </summary>
        public static ArrowStyle ToAxArrowStyle(this LineEnding lineEnding)
        {
            switch (lineEnding)
            {
                case LineEnding.ReverseCrow:
                    return ArrowStyle.StubToolTip;
                case LineEnding.FilledTriangle:
                    return ArrowStyle.Triangle;
                case LineEnding.SkinnyTriangle:
                    return ArrowStyle.Wedge;
                case LineEnding.Diamond:
                    return ArrowStyle.FilledDiamond;
                case LineEnding.CrossBar:
                    return ArrowStyle.Bar;
                case LineEnding.HalfReverseCrow:
                    return ArrowStyle.HalfStubToolTip;
                case LineEnding.CurvedReverseCrow:
                    return ArrowStyle.CurvedStubToolTip;
                case LineEnding.DoubleReverseCrow:
                    return ArrowStyle.DoubleStubToolTip;
                case LineEnding.Crow:
                    return ArrowStyle.Feather;
                case LineEnding.DoubleFilledTriangle:
                    return ArrowStyle.DoubleTriangle;
                case LineEnding.HollowTriangle:
                    return ArrowStyle.UMLGeneralization;
                case LineEnding.DoubleHollowTriangle:
                    return ArrowStyle.UMLGeneralizationDouble;
                case LineEnding.DoubleCrossBar:
                    return ArrowStyle.DoubleBar;
                case LineEnding.SlantedBar:
                    return ArrowStyle.SlantedBar;
                case LineEnding.TBar:
                    return ArrowStyle.TBar;
                case LineEnding.HollowDiamond:
                    return ArrowStyle.UMLAggregation;
                case LineEnding.FilledCircle:
                    return ArrowStyle.UMLComposition;
                case LineEnding.HollowCircle:
                    return ArrowStyle.CircleHollow;
                case LineEnding.FilledSquare:
                    return ArrowStyle.Square;
                case LineEnding.HollowSquare:
                    return ArrowStyle.SquareHollow;
                case LineEnding.CrowHollowCircle:
                    return ArrowStyle.UMLMultiplicityCountableMin0;
                case LineEnding.CrossBarHollowCircle:
                    return ArrowStyle.UMLMultiplicityCountableMin1;
                case LineEnding.DrowCrossBar:
                    return ArrowStyle.DoubleBarReversed;
                case LineEnding.TBarReverseCrow:
                    return ArrowStyle.UMLMultiplicityReqired;
                case LineEnding.LargeHollowTriangle:
                    return ArrowStyle.UMLGeneralizationLarge;
                case LineEnding.LargeFilledTriangle:
                    return ArrowStyle.UMLGeneralizationFilledLarge;
                case LineEnding.LargeHollowDiamond:
                    return ArrowStyle.UMLAggregationLarge;
                case LineEnding.LargeFilledDiamond:
                    return ArrowStyle.UMLCompositionLarge;

                case LineEnding.None:
                default:
                    return ArrowStyle.None;
            }
        }

        public static TextListInfo ToAxTextListInfo(this Graphics.TextListInfo listInfo)
        {
            // Null list info becomes the platform default. Otherwise the indent level is copied
            // and the type goes through ToAxListType.
            if (listInfo == null)
                return TextListInfo.DEFAULT;
            return new TextListInfo()
            {
                IndentLevel = listInfo.IndentLevel,
                ListType = listInfo.ListType.ToAxListType()
            };
        }

        public static TextListType ToAxListType(this Quaratia.Mivitor.Graphics.TextListType listType)
        {
            return TextListType.Ordered;
        }

        /// <summary>
        /// Combines the two axis mappings below. Both use Near, Middle and Far for start, center
        /// and end, with Near as the fallback.
        /// </summary>
        public static LayoutAlignmentInfo ToLayoutAlignmentInfo(this Alignment alignment)
        {
            var horizontal = alignment.Horizontal.ToAxLayoutAlignment();
            var vertical = alignment.Vertical.ToAxLayoutAlignment();

            return new LayoutAlignmentInfo(horizontal, vertical);
        }

        public static LayoutAlignment ToAxLayoutAlignment(this HorizontalAlignment alignment)
        {
            switch (alignment)
            {
                case HorizontalAlignment.Left:
                    return LayoutAlignment.Near;
                case HorizontalAlignment.Center:
                    return LayoutAlignment.Middle;
                case HorizontalAlignment.Right:
                    return LayoutAlignment.Far;
                default:
                    return LayoutAlignment.Near;
            }
        }

        public static LayoutAlignment ToAxLayoutAlignment(this VerticalAlignment alignment)
        {
            switch (alignment)
            {
                case VerticalAlignment.Top:
                    return LayoutAlignment.Near;
                case VerticalAlignment.Center:
                    return LayoutAlignment.Middle;
                case VerticalAlignment.Bottom:
                    return LayoutAlignment.Far;
                default:
                    return LayoutAlignment.Near;
            }
        }

        /// <summary>
        /// Maps pattern fill modes to platform image repeat modes, and any unlisted value becomes
        /// NoRepeat.
        /// </summary>
        public static ImageRepeat ToAxImageRepeat(this Graphics.PatternFillType patternFillType)
        {
            switch (patternFillType)
            {
                case Graphics.PatternFillType.None:
                    return ImageRepeat.NoRepeat;
                case Graphics.PatternFillType.Repeat:
                    return ImageRepeat.Tile;
                case Graphics.PatternFillType.RepeatX:
                    return ImageRepeat.TileHorizontal;
                case Graphics.PatternFillType.RepeatY:
                    return ImageRepeat.TileVertical;
                case Graphics.PatternFillType.StretchCover:
                    return ImageRepeat.StretchIgnoreAspectFocus;
                case Graphics.PatternFillType.StretchContain:
                    return ImageRepeat.StretchFitFocus;
                case Graphics.PatternFillType.Stretch:
                    return ImageRepeat.Stretch;
                default:
                    return ImageRepeat.NoRepeat;
            }
        }
    }
}
