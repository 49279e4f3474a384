/*
 * Converts document-model and platform drawing values into the Graphics types, mostly through
 * stateless extension methods with one small mapping per concept. Larger converters are built from
 * smaller ones: fills call the color and gradient-stop converters, attributed strings pass through
 * paragraphs, inlines, spans and runs, and vector shapes pass through paths and Bezier points. The
 * only shared state is two read-only statics: the DPI_FACTOR divisor that scales font sizes and
 * explicit line spacing, and the sorted table of supported font weights that runs are snapped to.
 * Every enum switch ends in a fixed fallback value, so unrecognized inputs map to a default and no
 * exception is thrown.
 */
using Quaratia.Mivitor.MivitorToRP;
using Quaratia.Mivitor.Graphics;
using Quaratia.DocumentModel.Objects;
using Quaratia.Platform;
using Quaratia.Platform.Controls;
using Quaratia.Platform.Drawing;
using System;
using System.Collections.Generic;
using System.Linq;
using Blur = Quaratia.Mivitor.Graphics.Blur;
using ConnectorType = Quaratia.Mivitor.Graphics.ConnectorType;
using GradientStop = Quaratia.Mivitor.Graphics.GradientStop;
using Inline = Quaratia.Mivitor.Graphics.Inline;
using Point = Quaratia.Mivitor.Graphics.Point;
using Rect = Quaratia.Mivitor.Graphics.Rect;
using Shadow = Quaratia.Mivitor.Graphics.Shadow;
using Size = Quaratia.Mivitor.Graphics.Size;
using VectorShape = Quaratia.DocumentModel.Objects.VectorShape;

namespace Quaratia.Mivitor.RPToMivitor
{
    internal static class RPFormatExtensions
    {
        /// <summary>
        /// Divisor for font sizes and explicit line spacing; dividing by 0.75 scales a value by
        /// 4/3, so 12 becomes 16.
        /// </summary>
        private const double DPI_FACTOR = 0.75;
        /// <summary>
        /// The distinct weight values from FontProps.FONT_WEIGHT_DICT, sorted in ascending order;
        /// FindClosestSupportedFontWeight depends on that order when it snaps a weight downward.
        /// </summary>
        private static readonly int[] SUPPORTED_FONT_WEIGHTS = FontProps.FONT_WEIGHT_DICT.Values.ToHashSet().Order().ToArray();

        /// <summary>
        /// Builds the constraints from separate horizontal and vertical anchors, with each axis
        /// setting only its own pair of edge flags. Center and Middle clear both edges and fix the
        /// width or height instead. Any other Position value leaves that axis's flags as new
        /// ResizingConstraints set them, and this method only ever sets the width and height flags
        /// to true.
        /// </summary>
        public static ResizingConstraints ToMivitorResizingConstraints(this Position horizontal, Position vertical)
        {
            var constraints = new ResizingConstraints();

            switch (horizontal)
            {
                case Position.Left:
                    constraints.HasFixedLeft = true;
                    constraints.HasFixedRight = false;
                    break;

                case Position.Right:
                    constraints.HasFixedLeft = false;
                    constraints.HasFixedRight = true;
                    break;

                case Position.Width:
                    constraints.HasFixedLeft = true;
                    constraints.HasFixedRight = true;
                    break;

                case Position.Center:
                    constraints.HasFixedLeft = false;
                    constraints.HasFixedRight = false;
                    constraints.HasFixedWidth = true;
                    break;
            }

            switch (vertical)
            {
                case Position.Top:
                    constraints.HasFixedTop = true;
                    constraints.HasFixedBottom = false;
                    break;

                case Position.Bottom:
                    constraints.HasFixedTop = false;
                    constraints.HasFixedBottom = true;
                    break;

                case Position.Height:
                    constraints.HasFixedTop = true;
                    constraints.HasFixedBottom = true;
                    break;

                case Position.Middle:
                    constraints.HasFixedTop = false;
                    constraints.HasFixedBottom = false;
                    constraints.HasFixedHeight = true;
                    break;
            }

            return constraints;
        }

        /// <summary>
        /// Copies the location and size field by field; geometry is not scaled by DPI_FACTOR,
        /// unlike text sizes.
        /// </summary>
        public static Rect ToMivitorRect(this Platform.Drawing.Rect rect)
        {
            return new Rect()
            {
                Location = rect.Location.ToMivitorPoint(),
                Size = rect.Size.ToMivitorSize(),
            };
        }

        public static Point ToMivitorPoint(this Platform.Drawing.Point point)
        {
            return new Point()
            {
                X = point.X,
                Y = point.Y,
            };
        }

        public static Size ToMivitorSize(this Platform.Drawing.Size size)
        {
            return new Size()
            {
                Height = size.Height,
                Width = size.Width,
            };
        }

        /// <summary>
        /// Divides each channel by 255 to get a fraction. The double cast makes the division
        /// floating point, so a channel of 128 becomes about 0.502 and 255 becomes 1.
        /// </summary>
        public static Color ToMivitorColor(this AxColor color)
        {
            return new Color()
            {
                A = (double)color.A / 255,
                R = (double)color.R / 255,
                G = (double)color.G / 255,
                B = (double)color.B / 255,
            };
        }

        /// <summary>
        /// Only the inner flag decides between Outer and Inner, and Enabled copies the source
        /// shadow's On switch.
        /// </summary>
        public static Shadow ToMivitorShadow(this Platform.Drawing.Shadow shadow, bool inner)
        {
            return new Shadow
            {
                Blur = shadow.BlurRadius,
                Color = shadow.Color.ToMivitorColor(),
                Offset = shadow.Offset.ToMivitorPoint(),
                Spread = shadow.Spread,
                Enabled = shadow.On,
                Type = EffectType.Shadow,
                ShadowType = inner ? ShadowType.Inner : ShadowType.Outer,
            };
        }

        /// <summary>
        /// Only the backdrop flag decides between a backdrop blur and a layer blur, and Enabled
        /// copies the source blur's On switch.
        /// </summary>
        public static Blur ToMivitorBlur(this Platform.Drawing.Blur blur, bool backdrop)
        {
            return new Blur()
            {
                BlurType = backdrop ? BlurType.Backdrop : BlurType.Layer,
                Radius = blur.Radius,
                Enabled = blur.On,
                Type = EffectType.Blur,
            };
        }

        /// <summary>
        /// Maps near, center and far onto top, center and bottom; Justified and any other value
        /// fall back to Top.
        /// </summary>
        public static VerticalAlignment ToMivitorVerticalAlignment(this AxStringAlignment alignment)
        {
            return alignment switch
            {
                AxStringAlignment.Near => VerticalAlignment.Top,
                AxStringAlignment.Center => VerticalAlignment.Center,
                AxStringAlignment.Far => VerticalAlignment.Bottom,
                _ => VerticalAlignment.Top,
            };
        }

        /// <summary>
        /// Horizontal counterpart of the vertical mapping: Near becomes Left, Far becomes Right,
        /// Justified is kept, and unknown values become Left.
        /// </summary>
        public static StringHorizontalAlignment ToMivitorStringAlignment(this AxStringAlignment alignment)
        {
            return alignment switch
            {
                AxStringAlignment.Near => StringHorizontalAlignment.Left,
                AxStringAlignment.Center => StringHorizontalAlignment.Center,
                AxStringAlignment.Far => StringHorizontalAlignment.Right,
                AxStringAlignment.Justified => StringHorizontalAlignment.Justified,
                _ => StringHorizontalAlignment.Left,
            };
        }

        public static GradientStop ToMivitorGradientStop(this Platform.Drawing.GradientStop stop)
        {
            return new GradientStop()
            {
                Color = stop.Color.ToMivitorColor(),
                Offset = stop.OffsetFraction,
            };
        }

        /// <summary>
        /// Chooses the output by the runtime type of the fill. Both gradient kinds use Center as
        /// the start point and Axis1 as the end point, and convert their stops in order.
        /// </summary>
        public static Graphics.Fill ToMivitorFill(this Platform.Drawing.Fill fill)
        {
            // A solid fill keeps only its color and is always enabled.
            if (fill is Platform.Drawing.SolidFill s)
            {
                return new Graphics.SolidFill()
                {
                    Type = FillType.Solid,
                    Color = s.Color.ToMivitorColor(),
                    Enabled = true
                };
            }

            if (fill is Platform.Drawing.LinearGradientFill l)
            {
                return new Graphics.LinearGradientFill()
                {
                    GradientType = GradientType.Linear,
                    Type = FillType.Gradient,
                    From = l.Center.ToMivitorPoint(),
                    To = l.Axis1.ToMivitorPoint(),
                    Stops = l.Stops.Select(s => s.ToMivitorGradientStop()).ToArray(),
                    Enabled = true
                };
            }

            // EllipseLength is the distance from Center to Axis2 divided by the distance from
            // Center to Axis1; with Axis1 10 units away and Axis2 5 units away it is 0.5.
            if (fill is Platform.Drawing.RadialGradientFill r)
            {
                return new Graphics.RadialGradientFill()
                {
                    GradientType = GradientType.Radial,
                    Type = FillType.Gradient,
                    From = r.Center.ToMivitorPoint(),
                    To = r.Axis1.ToMivitorPoint(),
                    Stops = r.Stops.Select(s => s.ToMivitorGradientStop()).ToArray(),
                    EllipseLength = r.Center.DistanceTo(r.Axis2) / r.Center.DistanceTo(r.Axis1),
                    Enabled = true
                };
            }

            // Any other fill type becomes an enabled white solid fill, and so does a null fill,
            // because type patterns never match null.
            return new Graphics.SolidFill()
            {
                Type = FillType.Solid,
                Color = AxColor.White.ToMivitorColor(),
                Enabled = true
            };
        }

        /// <summary>
        /// Builds an enabled image pattern fill whose Image holds the given hash, with IsHash
        /// marking it as such; the repeat mode and alignment are converted by the two helpers
        /// below.
        /// </summary>
        public static Graphics.PatternFill GetPatternFill(string hash, ImageRepeat imageRepeat, LayoutAlignmentInfo alignment)
        {
            return new(){Image = hash, Enabled = true, IsHash = true, Type = FillType.Pattern, PatternFillType = imageRepeat.ToMivitorImageRepeat(), Alignment = alignment.ToMivitorAlignment()};
        }

        /// <summary>
        /// Fill maps to StretchCover and ScaleToFit maps to StretchContain; unknown repeat modes
        /// become None.
        /// </summary>
        private static PatternFillType ToMivitorImageRepeat(this ImageRepeat imageRepeat)
        {
            return imageRepeat switch
            {
                ImageRepeat.None => PatternFillType.None,
                ImageRepeat.Tile => PatternFillType.Repeat,
                ImageRepeat.TileHorizontally => PatternFillType.RepeatX,
                ImageRepeat.TileVertically => PatternFillType.RepeatY,
                ImageRepeat.Stretch => PatternFillType.Stretch,
                ImageRepeat.Fill => PatternFillType.StretchCover,
                ImageRepeat.ScaleToFit => PatternFillType.StretchContain,
                _ => PatternFillType.None,
            };
        }

        /// <summary>
        /// Each axis maps Near, Center and Far in that order, and unknown values fall back to Left
        /// and Top.
        /// </summary>
        private static Alignment ToMivitorAlignment(this LayoutAlignmentInfo layoutAlignmentInfo)
        {
            return new Alignment
            {
                Horizontal = layoutAlignmentInfo.Horizontal switch
                {
                    LayoutAlignment.Near => HorizontalAlignment.Left,
                    LayoutAlignment.Center => HorizontalAlignment.Center,
                    LayoutAlignment.Far => HorizontalAlignment.Right,
                    _ => HorizontalAlignment.Left,
                },
                Vertical = layoutAlignmentInfo.Vertical switch
                {
                    LayoutAlignment.Near => VerticalAlignment.Top,
                    LayoutAlignment.Center => VerticalAlignment.Center,
                    LayoutAlignment.Far => VerticalAlignment.Bottom,
                    _ => VerticalAlignment.Top,
                }
            };
        }

        /// <summary>
        /// Spreads one value over a four-slot array in top, right, bottom, left order. Only the
        /// sides that visibility reports are filled, and the others stay 0. A val of 0 returns an
        /// empty array rather than four zeros. For example, a position that reports top and left
        /// with val 2 gives [2, 0, 0, 2].
        /// </summary>
        public static double[] GetMivitorPositionVisibility(this Position visibility, double val)
        {
            if (val == 0)
            {
                return [];
            }

            double[] arr = new double[4];

            if (visibility.HasTop())
            {
                arr[0] = val;
            }

            if (visibility.HasRight())
            {
                arr[1] = val;
            }

            if (visibility.HasBottom())
            {
                arr[2] = val;
            }

            if (visibility.HasLeft())
            {
                arr[3] = val;
            }

            return arr;
        }

        /// <summary>
        /// Turns a line style into dash lengths measured in the same units as the border width.
        /// Solid lines, and styles whose pattern has fewer than two entries, return an empty array.
        /// Otherwise each entry is multiplied by borderWidth, so a pattern of [3, 1] at width 2
        /// becomes [6, 2].
        /// </summary>
        public static double[] ToStrokePattern(this LineStyle lineStyle, double borderWidth)
        {
            if (lineStyle is LineStyle.Solid)
            {
                return [];
            }

            double[] strokePattern = IntermediateFormatConverter.GetDashValueSafe(lineStyle);

            if (strokePattern.Length <= 1)
            {
                return [];
            }

            return strokePattern.Select(v => v * borderWidth).ToArray();
        }

        /// <summary>
        /// Converts each paragraph in order, passing autoLineSpacing through for paragraphs that
        /// have no explicit spacing.
        /// </summary>
        public static AttributedString ToMivitorAttributedString(this AxAttributedString attributedString, double autoLineSpacing)
        {
            return new()
            {
                Paragraphs = attributedString.Paragraphs.Select(p => p.ToMivitorParagraph(autoLineSpacing)).ToArray()
            };
        }

        /// <summary>
        /// A non-zero LineSpacing is divided by DPI_FACTOR, so 15 becomes 20, while zero takes
        /// autoLineSpacing without scaling. The list info keeps its indent level and list
        /// character, but ListType is set to Bullet for every paragraph.
        /// </summary>
        public static Paragraph ToMivitorParagraph(this AxParagraph paragraph, double autoLineSpacing)
        {
            return new()
            {
                Inlines = paragraph.Inlines.Select(ToMivitorInline).ToArray(),
                HorizontalAlignment = paragraph.HorizontalAlignment.ToMivitorStringAlignment(),
                LineSpacing = paragraph.LineSpacing is not 0 ? paragraph.LineSpacing / DPI_FACTOR : autoLineSpacing,
                TextListInfo =
                    new TextListInfo { IndentLevel = paragraph.ListInfo.IndentLevel, ListChar = paragraph.ListInfo.ListChar, ListType = TextListType.Bullet }
            };
        }

        /// <summary>
        /// Dispatches on the runtime type of the inline. Anything that is neither a run nor a span,
        /// including null, becomes an empty Run with default properties.
        /// </summary>
        public static Inline ToMivitorInline(this Platform.Inline inline)
        {
            return inline switch
            {
                AxRun run => run.ToMivitorRun(),
                AxSpan span => span.ToMivitorSpan(),
                _ => new Graphics.Run(),
            };
        }

        /// <summary>
        /// Converts the children through ToMivitorInline, so nested spans are handled depth first
        /// and keep their order.
        /// </summary>
        public static Span ToMivitorSpan(this AxSpan span)
        {
            return new Graphics.Span()
            {
                Inlines = span.Inlines.Select(ToMivitorInline).ToArray(),
                Type = InlineType.Span
            };
        }

        /// <summary>
        /// Snaps a weight down to a supported value using the ascending SUPPORTED_FONT_WEIGHTS. It
        /// finds the first entry after index 0 that is greater than the input and returns the entry
        /// just before it. With supported weights 400, 700 and 900, an input of 600 stops at 700
        /// and gives 400, and 800 stops at 900 and gives 700. Inputs below the smallest entry still
        /// get the smallest. When no later entry exceeds the input, such as for the largest weight
        /// or anything above it, the result is ExtraBlack.
        /// </summary>
        private static Graphics.FontWeight FindClosestSupportedFontWeight(int rpFontWeight)
        {
            for (int n = 1; n < SUPPORTED_FONT_WEIGHTS.Length; n++)
            {
                if (SUPPORTED_FONT_WEIGHTS[n] > rpFontWeight)
                {
                    return (Graphics.FontWeight)SUPPORTED_FONT_WEIGHTS[n - 1];
                }
            }

            return Graphics.FontWeight.ExtraBlack;
        }
        
        /// <summary>
        /// Font size is divided by DPI_FACTOR, the same as paragraph spacing, so 9 becomes 12. Only
        /// trailing '\n' characters are trimmed, so text ending in "\r\n" keeps its '\r'. Stretch
        /// is a plain numeric cast between the two enums, weight is snapped by
        /// FindClosestSupportedFontWeight, and Transform is always None.
        /// </summary>
        public static Graphics.Run ToMivitorRun(this AxRun run)
        {
            return new()
            {
                Text = run.Text.TrimEnd('\n'),
                CharacterSpacing = run.CharacterSpacing,
                Family = run.Typeface.Family,
                Size = run.Size / DPI_FACTOR,
                Stretch = (Graphics.FontStretch)run.Typeface.Stretch,
                Style = ToMivitorFontStyle(run.Typeface.Style),
                Weight = FindClosestSupportedFontWeight(run.Typeface.Weight),
                Type = InlineType.Run,
                Strikethrough = run.Strikethrough,
                Transform = TextTransform.None,
                TextColor = run.Color.ToMivitorColor(),
                Superscript = ToTextBaseline(run.TextBaseline),
                Underline = run.Underline,
            };
        }

        /// <summary>
        /// Encodes the baseline as a signed offset: -1 for subscript, 1 for superscript, and 0 for
        /// normal or unknown values.
        /// </summary>
        private static int ToTextBaseline(Baseline baseline)
        {
            return baseline switch
            {
                Baseline.Subscript => -1,
                Baseline.Superscript => 1,
                Baseline.Normal => 0,
                _ => 0
            };
        }

        /// <summary>
        /// Unknown font styles become Normal.
        /// </summary>
        private static Graphics.FontStyle ToMivitorFontStyle(AxFontStyle fontStyle)
        {
            return fontStyle switch
            {
                AxFontStyle.Normal => Graphics.FontStyle.Normal,
                AxFontStyle.Oblique => Graphics.FontStyle.Oblique,
                AxFontStyle.Italic => Graphics.FontStyle.Italic,
                _ => Graphics.FontStyle.Normal
            };
        }

        /// <summary>
        /// Vector-type shapes take every subpath from MultipleControlPoints, and other shapes take
        /// the single list from CurrentControlPoints. Both arrow ends are converted once and shared
        /// by every path. A path counts as closed when its last point reports HigherSegmentExists.
        /// </summary>
        public static Path[] GetMivitorPathArray(this VectorShape axVectorShape)
        {
            var pathList = axVectorShape.Shape.Vector()
                ? axVectorShape.MultipleControlPoints()
                : axVectorShape.CurrentControlPoints();

            var startDecoration = axVectorShape.LineEnds.First.ToMivitorLineEnding();

            var endDecoration = axVectorShape.LineEnds.Second.ToMivitorLineEnding();

            return pathList.Select(path =>
            {
                return new Path()
                {
                    Data = GetMivitorPathDataArray(path),
                    EndDecoration = endDecoration,
                    StartDecoration = startDecoration,
                    Closed = path.LastOrDefault().HigherSegmentExists
                };
            }).ToArray();
        }

        /// <summary>
        /// Emits one Bezier entry per control point, in order, with the point as To. Each handle
        /// becomes null when the source marks it invalid.
        /// </summary>
        private static PathData[] GetMivitorPathDataArray(List<AxBezierPoint> pathControlPoints)
        {
            var path = pathControlPoints.Select(point =>
            {
                var higherHandle = point.HigherHandle.IsInvalid ? default(Point?) : point.HigherHandle.ToMivitorPoint();
                var lowerHandle = point.LowerHandle.IsInvalid ? default(Point?) : point.LowerHandle.ToMivitorPoint();
                return new BezierData()
                {
                    Type = PathDataType.Bezier,
                    HigherHandle = higherHandle,
                    LowerHandle = lowerHandle,
                    To = point.PathPoint.ToMivitorPoint()
                };
            }).ToArray();

            return path;
        }


        /// <summary>
        /// Maps each arrow style to the line ending with the same name; unlisted styles become
        /// None.
        /// </summary>
        public static LineEnding ToMivitorLineEnding(this ArrowStyle arrowStyle)
        {
            return arrowStyle switch
            {
                ArrowStyle.ReverseCrow => LineEnding.ReverseCrow,
                ArrowStyle.FilledTriangle => LineEnding.FilledTriangle,
                ArrowStyle.SkinnyTriangle => LineEnding.SkinnyTriangle,
                ArrowStyle.Diamond => LineEnding.Diamond,
                ArrowStyle.CrossBar => LineEnding.CrossBar,
                ArrowStyle.HalfReverseCrow => LineEnding.HalfReverseCrow,
                ArrowStyle.CurvedReverseCrow => LineEnding.CurvedReverseCrow,
                ArrowStyle.DoubleReverseCrow => LineEnding.DoubleReverseCrow,
                ArrowStyle.Crow => LineEnding.Crow,
                ArrowStyle.DoubleFilledTriangle => LineEnding.DoubleFilledTriangle,
                ArrowStyle.HollowTriangle => LineEnding.HollowTriangle,
                ArrowStyle.DoubleHollowTriangle => LineEnding.DoubleHollowTriangle,
                ArrowStyle.DoubleCrossBar => LineEnding.DoubleCrossBar,
                ArrowStyle.SlantedBar => LineEnding.SlantedBar,
                ArrowStyle.TBar => LineEnding.TBar,
                ArrowStyle.HollowDiamond => LineEnding.HollowDiamond,
                ArrowStyle.FilledCircle => LineEnding.FilledCircle,
                ArrowStyle.HollowCircle => LineEnding.HollowCircle,
                ArrowStyle.FilledSquare => LineEnding.FilledSquare,
                ArrowStyle.HollowSquare => LineEnding.HollowSquare,
                ArrowStyle.CrowHollowCircle => LineEnding.CrowHollowCircle,
                ArrowStyle.CrossBarHollowCircle => LineEnding.CrossBarHollowCircle,
                ArrowStyle.DrowCrossBar => LineEnding.DrowCrossBar,
                ArrowStyle.TBarReverseCrow => LineEnding.TBarReverseCrow,
                ArrowStyle.LargeHollowTriangle => LineEnding.LargeHollowTriangle,
                ArrowStyle.LargeFilledTriangle => LineEnding.LargeFilledTriangle,
                ArrowStyle.LargeHollowDiamond => LineEnding.LargeHollowDiamond,
                ArrowStyle.LargeFilledDiamond => LineEnding.LargeFilledDiamond,
                ArrowStyle.None => LineEnding.None,
                _ => LineEnding.None
            };
        }

        /// <summary>
        /// The names do not match one to one: Arc gives Rounded, Line gives Sharp, Quadratic gives
        /// Line and Cubic gives Curved. Unknown types become Rounded.
        /// </summary>
        public static ConnectorType ToMivitorConnectorType(this Platform.ConnectorType connectorType)
        {
            return connectorType switch
            {
                Platform.ConnectorType.Arc => ConnectorType.Rounded,
                Platform.ConnectorType.Line => ConnectorType.Sharp,
                Platform.ConnectorType.Quadratic => ConnectorType.Line,
                Platform.ConnectorType.Cubic => ConnectorType.Curved,
                _ => ConnectorType.Rounded
            };
        }
        
        /// <summary>
        /// Only the four single-edge positions map to a side; every other Position value, such as
        /// Center or Width, gives None.
        /// </summary>
        public static Side ToMivitorSide(this Position position)
        {
            return position switch
            {
                Position.Top => Side.Top,
                Position.Right => Side.Right,
                Position.Bottom => Side.Bottom,
                Position.Left => Side.Left,
                _ => Side.None
            };
        }
    }
}
