/*
 * Converts between the application's platform-neutral drawing, text, input and clipboard types and
 * their SharpDX (Direct2D, DirectWrite, WIC) and Win32 counterparts, all as static extension
 * methods. Geometry is built by AddPaths, which opens a PathGeometry sink, replays each path
 * segment through the AddToSink or AddToSinkTransform dispatchers into per-type AddSink overloads,
 * and closes the sink. Brush, stroke-style and gradient helpers create new Direct2D resources that
 * the caller then owns and must dispose. Input helpers read modifier keys with GetKeyState and
 * timestamps with GetMessageTime at the moment they are called, so they belong in the handling of
 * the message they convert. Lock, TrapDraw and TrapSave make a begin call now and hand the
 * matching end call to the returned disposable.
 */
using Quaratia.Constants;
using Quaratia.Core.Utils;
using Quaratia.Model.Geometry;
using Quaratia.Model.Properties.Clipping;
using Quaratia.Model.Properties.Model;
using Quaratia.Model.Properties.Shapes.Diagonals;
using Quaratia.Platform.Drawing;
using Quaratia.Win32Wrapper;
using Quaratia.Win32Wrapper.Drawing;
using Quaratia.Win32Wrapper.Gdi32;
using Quaratia.Win32Wrapper.User32;
using Quaratia.Win32Wrapper.Windows;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.Direct3D11;
using SharpDX.DirectComposition;
using SharpDX.DirectWrite;
using SharpDX.Mathematics.Interop;
using SharpDX.WIC;
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Quaratia.MathLib;

namespace Quaratia.Platform.Win32.Direct2d
{
    public static class DxHelpers
    {
        /// <summary>
        /// Casts truncate toward zero, so a width of 10.9 becomes 10 and a coordinate of -2.7
        /// becomes -2; no rounding is applied.
        /// </summary>
        public static Win32Wrapper.Drawing.Size ToWinSize(this Platform.Drawing.Size size) => new Win32Wrapper.Drawing.Size((int)size.Width, (int)size.Height);
        public static Win32Wrapper.Drawing.Point ToWinPoint(this Platform.Drawing.Point point) => new Win32Wrapper.Drawing.Point((int)point.X, (int)point.Y);
        public static Platform.Drawing.Rect ToAxRect(this Win32Wrapper.Drawing.Rectangle rect) => new Platform.Drawing.Rect(rect.Left, rect.Top, rect.Width, rect.Height);
        /// <summary>
        /// Passes edge coordinates (Left, Top, Right, Bottom), unlike ToSysDrawingRect below, which
        /// passes X, Y, Width and Height; a Rect at (10, 20) of size 30×40 gives 10, 20, 40, 60
        /// here.
        /// </summary>
        public static Win32Wrapper.Drawing.Rectangle ToWinRect(this Platform.Drawing.Rect rect) => new Win32Wrapper.Drawing.Rectangle((int)rect.Left, (int)rect.Top, (int)rect.Right, (int)rect.Bottom);
        /// <summary>
        /// System.Drawing.Rectangle takes an origin and a size, so width and height go through
        /// unchanged apart from truncation.
        /// </summary>
        public static System.Drawing.Rectangle ToSysDrawingRect(this Platform.Drawing.Rect rect) => new System.Drawing.Rectangle((int)rect.X, (int)rect.Y, (int)rect.Width,(int)rect.Height);
        public static RawBool ToRawBool(this bool boolean) => new RawBool(boolean);
        public static Platform.Drawing.Size ToAxSize(this Win32Wrapper.Drawing.Size size) => new Platform.Drawing.Size(size.Width, size.Height);
        public static Platform.Drawing.Size ToAxSize(this Size2F size) => new Platform.Drawing.Size(size.Width, size.Height);
        public static Platform.Drawing.Size ToAxSize(this Size2 size) => new Platform.Drawing.Size(size.Width, size.Height);

        public static Size2F ToSize2F(this Platform.Drawing.Size size) => new Size2F((float)size.Width, (float)size.Height);
        public static Size2 ToSize2(this Platform.Drawing.Size size) => new Size2((int)size.Width, (int)size.Height);
        public static Platform.Drawing.Point ToAxPoint(this Win32Wrapper.Drawing.Point point) => new Platform.Drawing.Point(point.X, point.Y);
        public static Platform.Drawing.Point ToAxPoint(this Vector2 v) => new Platform.Drawing.Point(v.X, v.Y);

        /// <summary>
        /// Direct2D float rectangles are edge-based, so Right and Bottom are passed instead of
        /// width and height; ToAxRect(RawRectangleF) reverses this by subtracting the edges.
        /// </summary>
        public static RawRectangleF ToRawRectangleF(this Platform.Drawing.Rect rect) => new RawRectangleF((float)rect.X, (float)rect.Y, (float)rect.Right, (float)rect.Bottom);
        public static RawPoint ToRawPoint(this Platform.Drawing.Point p) => new RawPoint((int)p.X, (int)p.Y);
        /// <summary>
        /// RawRectangle and RawBox take the same four edges, truncated to integers.
        /// </summary>
        public static RawRectangle ToRawRectangle(this Platform.Drawing.Rect rect) => new RawRectangle((int)rect.X, (int)rect.Y, (int)rect.Right, (int)rect.Bottom);
        public static RawBox ToRawBox(this Platform.Drawing.Rect rect) => new RawBox((int)rect.X, (int)rect.Y, (int)rect.Right, (int)rect.Bottom);

        /// <summary>
        /// Rebuilds width and height from the edges: left 5 and right 15 give width 10.
        /// </summary>
        public static Platform.Drawing.Rect ToAxRect(this RawRectangleF rect) => new Platform.Drawing.Rect(rect.Left, rect.Top, rect.Right-rect.Left, rect.Bottom - rect.Top);
        /// <summary>
        /// DirectWrite hit-test metrics already carry a width and height, so no subtraction is
        /// needed.
        /// </summary>
        public static Platform.Drawing.Rect ToAxRect(this HitTestMetrics hitTest) => new Platform.Drawing.Rect(hitTest.Left, hitTest.Top, hitTest.Width, hitTest.Height);
        public static RawColor4 ToRawColor4(this AxColor color) 
        {
            // ToArgbF yields alpha first, while RawColor4 expects red, green, blue, alpha, so the
            // tuple is reordered.
            var (a, r, g, b) = color.ToArgbF();
            return new RawColor4(r, g, b, a);
        }

        /// <summary>
        /// Creates a new GDI solid brush and returns its handle; the caller owns the handle and
        /// must release it with DeleteObject when done.
        /// </summary>
        public static IntPtr ToHBrush(this AxColor color) => Quaratia.Win32Wrapper.Gdi32.Gdi32Methods.CreateSolidBrush((uint)color.ToArgb());

        /// <summary>
        /// Each call creates a new Direct2D brush bound to the target's device; the caller disposes
        /// it.
        /// </summary>
        public static SharpDX.Direct2D1.Brush ToDxBrush(this AxColor color, RenderTarget target) => new SolidColorBrush(target, color.ToRawColor4());
        /// <summary>
        /// Only radial gradients produce an ellipse transform: the brush is built centered on the
        /// origin with the ellipse's radii, and ellipseTransform, which the caller must apply,
        /// places and rotates it onto the real ellipse. Every other brush type goes to the
        /// two-argument overload and leaves ellipseTransform null.
        /// </summary>
        public static SharpDX.Direct2D1.Brush ToDxBrush(this AxBrush brush, RenderTarget target, out Quaratia.MathLib.Matrix2D? ellipseTransform)
        {
            // Set first so the out parameter is null for every non-radial brush.
            ellipseTransform = null;
            if(brush is AxRadialGradientBrush radialGradientBrush) 
            {
                var c = radialGradientBrush.Center();
                // Axis points are made relative to the center, so p1 and p2 are the two semi-axis
                // vectors of the gradient ellipse.
                var p1 = radialGradientBrush.Axis1() - c;
                var p2 = radialGradientBrush.Axis2() - c;

                Platform.Drawing.Point p1_transformed = default, p2_transformed = default;
                // OrthogonalEllipseAxes writes a replacement pair of axis vectors into the two ref
                // locals; their lengths become the radii and the first one's direction sets the
                // rotation.
                AxRadialGradientBrush.OrthogonalEllipseAxes(p1, p2, ref p1_transformed, ref p2_transformed);
                var rx = (float)p1_transformed.L2Norm();
                var ry = (float)p2_transformed.L2Norm();

                // Normalizing the first axis gives the rotation's cosine and sine: an axis of (3,
                // 4) gives rx 5, cosTheta 0.6 and sinTheta 0.8. A zero-length first axis makes rx
                // 0, and these divisions then yield NaN or infinity.
                var cosTheta = p1_transformed.X / rx;
                var sinTheta = p1_transformed.Y / rx;

                // Holds a pure rotation built from cosTheta and sinTheta, with no scale or
                // translation.
                var ellipseMatrix = new Quaratia.MathLib.Matrix2D
                {
                    M11 = cosTheta,
                    M21 = -sinTheta,
                    M12 = sinTheta,
                    M22 = cosTheta
                };

                // The center translation is combined with the rotation so the origin-centered
                // brush lands on c; the order of the product follows Matrix2D's own multiplication
                // convention.
                var combinedMatrix = Quaratia.MathLib.Matrix2D.Translation(c.X, c.Y);
                ellipseTransform = combinedMatrix * ellipseMatrix;

                // Center and gradient origin both sit at (0, 0) in brush space because placement
                // is carried by ellipseTransform.
                var properties = new RadialGradientBrushProperties
                {
                    Center = ToRawVector2(0d, 0d),
                    GradientOriginOffset = ToRawVector2(0d, 0d),
                    RadiusX = rx,
                    RadiusY = ry
                };

                // The using releases only this reference; the brush created below takes its own
                // reference to the stop collection, as Direct2D brushes do.
                using var stopCollection = FromAxStops(target, brush.Stops);
                // On top of that, the brush's own transform rotates it by the rectangle's
                // rotation, converted by ToRadian, around the rectangle's center.
                var rotationMatrix = Matrix3x2.Rotation((float)radialGradientBrush.Rect.Rotation.ToRadian(), radialGradientBrush.Rect.Center.ToRawVector2());

                var brushProperties = new BrushProperties { Transform = rotationMatrix, Opacity = 1f };

                return new RadialGradientBrush(target, properties, brushProperties, stopCollection);
            }
            else
                return ToDxBrush(brush, target);
        }

        /// <summary>
        /// Handles solid and linear gradient brushes; any other type, including a radial gradient
        /// passed here directly, throws ArgumentException, and a null brush fails with
        /// NullReferenceException at GetType.
        /// </summary>
        public static SharpDX.Direct2D1.Brush ToDxBrush(this AxBrush brush, RenderTarget target)
        {
            if (brush is AxSolidBrush solidBrush)
                return new SolidColorBrush(target, solidBrush.Color.ToRawColor4());

            if (brush is AxLinearGradientBrush gBrush)
            {
                // The gradient runs from the brush center to its first axis point, both in target
                // coordinates with no extra transform.
                var properties = new LinearGradientBrushProperties
                {
                    StartPoint = ToRawVector2(gBrush.Center()),
                    EndPoint = ToRawVector2(gBrush.Axis1())
                };

                using var stopCollection = FromAxStops(target, brush.Stops);
                return new LinearGradientBrush(target, properties, stopCollection);
            }

            throw new ArgumentException("Unsupported brush type: " + brush.GetType().Name);
        }

        /// <summary>
        /// Converts stops in the order given, each OffsetFraction becoming the stop position along
        /// the gradient, where Direct2D uses the 0 to 1 range. The returned collection belongs to
        /// the caller, which disposes it.
        /// </summary>
        private static GradientStopCollection FromAxStops(RenderTarget target, IEnumerable<Platform.Drawing.GradientStop> stops)
        {
            var dxStops = stops.Select(stop => new SharpDX.Direct2D1.GradientStop
            {
                Position = (float)stop.OffsetFraction,
                Color = stop.Color.ToRawColor4()
            }).ToArray();

            return new GradientStopCollection(target, dxStops);
        }

        public static RawVector2 ToRawVector2(this Platform.Drawing.Point point) => new RawVector2((float)point.X, (float)point.Y);
        /// <summary>
        /// Applies the transform through Matrix2D's multiplication in double precision, then
        /// narrows the result to float.
        /// </summary>
        public static RawVector2 ToRawVector2(this Platform.Drawing.Point point, Quaratia.MathLib.Matrix2D transform)
        {
            var transformedPoint = transform * point;
            return new RawVector2((float)transformedPoint.X, (float)transformedPoint.Y);
        }
            
        public static RawVector2 ToRawVector2(double x, double y) => new RawVector2((float)x, (float)y);
        /// <summary>
        /// Only the off-diagonal terms M12 and M21 are checked, each against zero with a 1e-05
        /// tolerance; scale, mirroring and translation alone return false.
        /// </summary>
        public static bool HasRotationOrSkew(this Matrix3x2 m)
        {
            if (!m.M12.DeltaEquals(0, 1e-05f)) return true;
            if (!m.M21.DeltaEquals(0, 1e-05f)) return true;
            return false;
        }

        /// <summary>
        /// Uses Direct2D's row-vector convention: x' = x·M11 + y·M21 + M31 and y' = x·M12 + y·M22 +
        /// M32. With a pure translation of (5, 0), the point (1, 2) becomes (6, 2).
        /// </summary>
        public static Vector2 Transform(this Vector2 v, Matrix3x2 m) => new Vector2(v.X * m.M11 + v.Y * m.M21 + m.M31, v.X * m.M12 + v.Y * m.M22 + m.M32);

        /// <summary>
        /// Returns the axis-aligned bounding box of the transformed rectangle.
        /// </summary>
        public static Platform.Drawing.Rect TransformRect(this Matrix3x2 m, Platform.Drawing.Rect r)
        {
            float x, X, y, Y;

            // Rotation or skew can move any corner to an extreme, so all four corners are
            // transformed and their minimum and maximum taken.
            if (HasRotationOrSkew(m))
            {
                var all = new Platform.Drawing.Point[] { r.TopLeft, r.TopRight, r.BottomLeft, r.BottomRight }
                    .Select(point => new Vector2((float)point.X, (float)point.Y).Transform(m))
                    .ToList();

                x = all.Min(point => point.X);
                X = all.Max(point => point.X);
                y = all.Min(point => point.Y);
                Y = all.Max(point => point.Y);

                return new Platform.Drawing.Rect(x, y, X - x, Y - y);
            }
            else
            {
                // Without rotation or skew the images of two opposite corners are enough; min and
                // max reorder them when a negative scale mirrors the rectangle. Scaling x by -1, a
                // rect at (0, 0) of size 10×5 maps its corners to (0, 0) and (-10, 5), giving a
                // rect at (-10, 0) of size 10×5.
                var topLeft = new Vector2((float)r.X, (float)r.Y).Transform(m);
                var bottomRight = new Vector2((float)r.Right, (float)r.Bottom).Transform(m);

                x = Math.Min(topLeft.X, bottomRight.X);
                X = Math.Max(topLeft.X, bottomRight.X);
                y = Math.Min(topLeft.Y, bottomRight.Y);
                Y = Math.Max(topLeft.Y, bottomRight.Y);

                return new Platform.Drawing.Rect(x, y, X - x, Y - y);
            }
        }

        public static Platform.Drawing.Point TransformPoint(this Matrix3x2 m, Platform.Drawing.Point p) => new Vector2((float)p.X, (float)p.Y).Transform(m).ToAxPoint();

        /// <summary>
        /// Direct2D ellipses take a center and radii, so the rect's half width and half height
        /// become the radii.
        /// </summary>
        public static Ellipse ToEllipse(this Platform.Drawing.Rect rect) => new Ellipse(rect.Center.ToRawVector2(), (float)rect.Width * .5f, (float)rect.Height * .5f);

        /// <summary>
        /// Matrix2D's translation Tx, Ty becomes the third row (M31, M32) of the Direct2D matrix;
        /// the other four terms map by name.
        /// </summary>
        public static Matrix3x2 ToMatrix(this Quaratia.MathLib.Matrix2D matrix) => new Matrix3x2((float)matrix.M11, (float)matrix.M12, (float)matrix.M21, (float)matrix.M22, (float)matrix.Tx, (float)matrix.Ty);

        /// <summary>
        /// Returns the six terms as two bracketed rows, M11, M12, M31 and then M21, M22, M32, as a
        /// readable debug string.
        /// </summary>
        public static string Print(this RawMatrix3x2 m) => $"[[{m.M11}, {m.M12}, {m.M31}], [{m.M21}, {m.M22}, {m.M32}]]";

        /// <summary>
        /// Intersect and Union map by name and Replace yields Union; any other value throws
        /// ArgumentException.
        /// </summary>
        public static SharpDX.Direct2D1.CombineMode ToDxCombineMode(this Platform.Drawing.CombineMode mode)
        {
            switch (mode)
            {
                case Platform.Drawing.CombineMode.Intersect: return SharpDX.Direct2D1.CombineMode.Intersect;
                case Platform.Drawing.CombineMode.Union: return SharpDX.Direct2D1.CombineMode.Union;
                case Platform.Drawing.CombineMode.Replace: return SharpDX.Direct2D1.CombineMode.Union;
                default:
                    throw new ArgumentException("Unrecognized CombineMode", nameof(mode));
            }
        }

        /// <summary>
        /// Builds a new stroke style from the pen; start, end and dash caps are always flat, and
        /// the caller disposes the result.
        /// </summary>
        internal static StrokeStyle ToStrokeStyle(this AxPen pen)
        {
            // Dash lengths are converted up front but only used when the pen is not solid.
            var dashes = pen.DashPattern.Select(length => (float)length).ToArray();
            var isSolid = pen.DashStyle == AxDashStyle.Solid;
            // A NaN miter limit selects MiterOrBevel whatever the pen's join; otherwise the join
            // is mapped by FromAxLineJoin.
            var lineJoin = pen.MiterLimit.IsNan() ? SharpDX.Direct2D1.LineJoin.MiterOrBevel : FromAxLineJoin(pen.LineJoin);

            var style = new StrokeStyleProperties
            {
                StartCap = CapStyle.Flat,
                EndCap = CapStyle.Flat,
                DashCap = CapStyle.Flat,
                LineJoin = lineJoin,
                MiterLimit = (float)pen.MiterLimit,
                DashStyle = isSolid ? SharpDX.Direct2D1.DashStyle.Solid : SharpDX.Direct2D1.DashStyle.Custom,
                DashOffset = (float)pen.DashOffset
            };

            // Solid styles use the overload without dashes; any other DashStyle becomes Custom
            // with the pen's own pattern.
            return isSolid ? new StrokeStyle(Dx.D2D.Factory, style) : new StrokeStyle(Dx.D2D.Factory, style, dashes);
        }
        /// <summary>
        /// Miter and MiterClipped share Direct2D's Miter; any unlisted value falls back to
        /// MiterOrBevel instead of throwing, unlike the other converters here.
        /// </summary>
        internal static SharpDX.Direct2D1.LineJoin FromAxLineJoin(Quaratia.Platform.Drawing.LineJoin axLineJoin)
        {
            switch (axLineJoin)
            {
                case Platform.Drawing.LineJoin.Round: return SharpDX.Direct2D1.LineJoin.Round;
                case Platform.Drawing.LineJoin.Bevel: return SharpDX.Direct2D1.LineJoin.Bevel;
                case Platform.Drawing.LineJoin.Miter:
                case Platform.Drawing.LineJoin.MiterClipped:
                    return SharpDX.Direct2D1.LineJoin.Miter;
                default:
                    return SharpDX.Direct2D1.LineJoin.MiterOrBevel;
            }
        }

        /// <summary>
        /// Writes every path and then every rectangle into one geometry; a PathGeometry can be
        /// opened only once, so this must be its only filling call. Figures are filled or hollow
        /// according to isFill, and fillMode decides how overlapping figures combine.
        /// </summary>
        public static void AddPaths(this PathGeometry geometry, IEnumerable<AxGraphicsPath> paths, IEnumerable<Platform.Drawing.Rect> rects = null, bool isFill = true, Quaratia.MathLib.Matrix2D? transform = null, SharpDX.Direct2D1.FillMode fillMode = SharpDX.Direct2D1.FillMode.Winding)
        {
            var figureBegin = isFill ? FigureBegin.Filled : FigureBegin.Hollow;
            // A transform is used only when supplied, not identity and not invalid; otherwise
            // points are sent untouched with no per-point multiplication.
            var applyTransform = transform.HasValue;

            var pathTransform = Matrix2D.Identity;
            if (applyTransform)
            {
                pathTransform = transform.Value;
                applyTransform &= !pathTransform.IsIdentity() && !pathTransform.IsInvalid();
            }

            var sink = geometry.Open();
            // Fill mode is set on the sink before any figure is begun.
            sink.SetFillMode(fillMode);

            if (paths != null)
                foreach (var path in paths)
                {
                    // Empty paths and paths whose first entry is a close command add no figure.
                    if (path.PathInfo.Any())
                    {
                        // The first segment's start point opens the figure; later segments append
                        // from the sink's current point, so their own start points are not sent
                        // again.
                        var firstData = path.PathInfo.First();

                        if(firstData.PathType != PathDataType.Close)
                        {
                            var closed = false;

                            if (applyTransform)
                            {
                                sink.BeginFigure((pathTransform * firstData.StartPoint()).ToRawVector2(), figureBegin);
                                // The transformed dispatcher handles lines, Beziers, poly-Beziers
                                // and both arc kinds; an ellipse segment or any other type throws
                                // ArgumentException there.
                                foreach (var item in path.PathInfo) AddToSinkTransform(item, sink, ref closed, pathTransform);
                            }
                            else
                            {
                                sink.BeginFigure(firstData.StartPoint().ToRawVector2(), figureBegin);
                                foreach (var item in path.PathInfo) AddToSink(item, sink, ref closed);
                            }

                            // A ClosePath segment has already ended the figure closed; otherwise
                            // it is ended open here so the sink never holds an unfinished figure.
                            if (!closed) sink.EndFigure(FigureEnd.Open);
                        }
                    }
                }

            // Rectangles are never transformed, even when a transform is given.
            if (rects != null)
                foreach (var item in rects)
                {
                    sink.BeginFigure(item.Location.ToRawVector2(), figureBegin);
                    // Lines go from the top-left start to top-right, bottom-right, bottom-left and
                    // back to the start; under Winding fill, figures drawn in the same direction
                    // add rather than cancel.
                    var allPoints = new[] { item.TopRight, item.BottomRight, item.BottomLeft, item.Location }.Select(point => point.ToRawVector2()).ToArray();
                    sink.AddLines(allPoints);
                    sink.EndFigure(FigureEnd.Closed);
                }

            // Close finalizes the geometry and must come before the geometry is drawn; Dispose
            // then releases the sink.
            sink.Close();
            sink.Dispose();
        }

        /// <summary>
        /// Dispatches on the runtime type; a segment of an unlisted type is skipped without error.
        /// </summary>
        private static void AddToSink(AxGraphicsPath.PathData segment, GeometrySink sink, ref bool isClosed)
        {
            switch (segment)
            {
                case AxGraphicsPath.ArcData arc: AddSink(arc, sink); break;
                case AxGraphicsPath.EllipseData ellipse: AddSink(ellipse, sink); break;
                case AxGraphicsPath.TrueArcData arcData: AddSink(arcData, sink); break;
                case AxGraphicsPath.LineData line: AddSink(line, sink); break;
                case AxGraphicsPath.BezierData bezierData: AddSink(bezierData, sink); break;
                case AxGraphicsPath.PolyBezierData polyBezierData: AddSink(polyBezierData, sink); break;
                case AxGraphicsPath.ClosePath: sink.EndFigure(FigureEnd.Closed); isClosed = true; break;
            }
        }
        /// <summary>
        /// Relies on PathType matching the segment's class, because each case casts with as; line,
        /// Bezier and poly-Bezier keep their shape, while both arc kinds are turned into Beziers
        /// first.
        /// </summary>
        private static void AddToSinkTransform(AxGraphicsPath.PathData segment, GeometrySink sink, ref bool isClosed, Quaratia.MathLib.Matrix2D transform)
        {
            switch (segment.PathType)
            {
                case PathDataType.Line: AddSinkTransform(segment as AxGraphicsPath.LineData, sink, transform); break;
                case PathDataType.Bezier: AddSinkTransform(segment as AxGraphicsPath.BezierData, sink, transform); break;
                case PathDataType.PolyBezier: AddSinkTransform(segment as AxGraphicsPath.PolyBezierData, sink, transform); break;
                case PathDataType.TrueArc: AddSinkTransform(segment as AxGraphicsPath.TrueArcData, sink, transform); break;
                case PathDataType.Arc: AddSinkTransform(segment as AxGraphicsPath.ArcData, sink, transform); break;
                case PathDataType.Close: sink.EndFigure(FigureEnd.Closed); isClosed = true; break;
                default: throw new ArgumentException("this type should not have a transform", nameof(segment.PathType));
            }
        }

        /// <summary>
        /// Builds an axis-aligned elliptical arc to the segment's end point with radii of half the
        /// absolute width and height. SweepAngle's sign picks the direction and a magnitude over
        /// 180 picks the large arc: -270 gives CounterClockwise and Large, 90 gives Clockwise and
        /// Small.
        /// </summary>
        private static void AddSink(AxGraphicsPath.ArcData segment, GeometrySink sink)
        {
            sink.AddArc(new SharpDX.Direct2D1.ArcSegment
            {
                Point = segment.EndPoint().ToRawVector2(),
                Size = new Size2F((float)Math.Abs(segment.Width) / 2.0f, (float)Math.Abs(segment.Height) / 2.0f),
                RotationAngle = 0,
                SweepDirection = segment.SweepAngle > 0 ? SharpDX.Direct2D1.SweepDirection.Clockwise : SharpDX.Direct2D1.SweepDirection.CounterClockwise,
                ArcSize = (Math.Abs(segment.SweepAngle) > 180) ? ArcSize.Large : ArcSize.Small
            });
        }
        /// <summary>
        /// A general transform can rotate or shear an axis-aligned arc, so the arc is turned into
        /// Bezier control points, which transform point by point. The center is the middle of the
        /// arc's bounding box and a negative sweep counts as anticlockwise.
        /// </summary>
        private static void AddSinkTransform(AxGraphicsPath.ArcData segment, GeometrySink sink, Matrix2D transform) => AddSinkTransform(new AxGraphicsPath.BezierData
        {
            ControlPoints = AxGraphicsPath.TrueArcToBezier(segment.StartPoint(), segment.EndPoint(), segment.X + segment.Width * 0.5, segment.Y + segment.Height * 0.5, segment.SweepAngle < 0)
        }, sink, transform);

        /// <summary>
        /// An ellipse is drawn as one large clockwise arc that ends where it starts, at StartPoint,
        /// with radii of half its width and height.
        /// </summary>
        private static void AddSink(AxGraphicsPath.EllipseData segment, GeometrySink sink)
        {
            sink.AddArc(new SharpDX.Direct2D1.ArcSegment
            {
                Point = segment.StartPoint().ToRawVector2(),
                Size = new Size2F((float)segment.Width / 2.0f, (float)segment.Height / 2.0f),
                RotationAngle = 0,
                SweepDirection = SharpDX.Direct2D1.SweepDirection.Clockwise,
                ArcSize = ArcSize.Large
            });
        }

        /// <summary>
        /// Re-ranges both angles, then forces the sweep's sign to match the direction. With
        /// re-ranged start 0 and end π/2 drawn anticlockwise, the sweep π/2 becomes π/2 − 2π =
        /// −3π/2 and its magnitude above π selects the large arc; the same angles clockwise stay at
        /// π/2 and use the small arc.
        /// </summary>
        private static void AddSink(AxGraphicsPath.TrueArcData segment, GeometrySink sink)
        {
            var startAngle = TrueArcSegment.ReRange(segment.StartAngleRadians);
            var sweep = TrueArcSegment.ReRange(segment.EndAngleRadians) - startAngle;
            if (sweep < 0 && !segment.AntiClockwise) sweep += 2 * Math.PI;
            if (sweep > 0 && segment.AntiClockwise) sweep -= 2 * Math.PI;

            sink.AddArc(new SharpDX.Direct2D1.ArcSegment
            {
                Point = new Vector2((float)segment.EndX, (float)segment.EndY),
                Size = new Size2F((float)segment.Width / 2.0f, (float)segment.Height / 2.0f),
                RotationAngle = (float)segment.Rotation,
                SweepDirection = segment.AntiClockwise ? SharpDX.Direct2D1.SweepDirection.CounterClockwise : SharpDX.Direct2D1.SweepDirection.Clockwise,
                ArcSize = Math.Abs(sweep) > Math.PI ? ArcSize.Large : ArcSize.Small
            });
        }
        /// <summary>
        /// Converts to Bezier control points around the stored center so the transform can be
        /// applied to each point, as with ArcData.
        /// </summary>
        private static void AddSinkTransform(AxGraphicsPath.TrueArcData segment, GeometrySink sink, Quaratia.MathLib.Matrix2D transform)
        {
            var start = new Platform.Drawing.Point(segment.StartX, segment.StartY);
            var end = new Platform.Drawing.Point(segment.EndX, segment.EndY);

            AddSinkTransform(new AxGraphicsPath.BezierData
            {
                ControlPoints = AxGraphicsPath.TrueArcToBezier(start, end, segment.CentreX, segment.CentreY, segment.AntiClockwise)
            }, sink, transform);
        } 
        
        /// <summary>
        /// Only the end point is sent; the sink continues from its current point.
        /// </summary>
        private static void AddSink(AxGraphicsPath.LineData segment, GeometrySink sink) => sink.AddLine(segment.End.ToRawVector2());
        private static void AddSinkTransform(AxGraphicsPath.LineData segment, GeometrySink sink, Quaratia.MathLib.Matrix2D transform) => sink.AddLine(segment.End.ToRawVector2(transform));

        /// <summary>
        /// ControlPoints[0] is the segment start, already the sink's current point, so only entries
        /// 1 to 3 are sent.
        /// </summary>
        private static void AddSink(AxGraphicsPath.BezierData segment, GeometrySink sink) => sink.AddBezier(new BezierSegment
        {
            Point1 = segment.ControlPoints[1].ToRawVector2(),
            Point2 = segment.ControlPoints[2].ToRawVector2(),
            Point3 = segment.ControlPoints[3].ToRawVector2()
        });
        private static void AddSinkTransform(AxGraphicsPath.BezierData segment, GeometrySink sink, Quaratia.MathLib.Matrix2D transform) => sink.AddBezier(new BezierSegment
        {
            Point1 = segment.ControlPoints[1].ToRawVector2(transform),
            Point2 = segment.ControlPoints[2].ToRawVector2(transform),
            Point3 = segment.ControlPoints[3].ToRawVector2(transform)
        });


        /// <summary>
        /// Unlike BezierData, control points here begin after the start point: each group of three
        /// (control, control, end) makes one segment. The count truncates, so 7 points make 2
        /// segments and the seventh is ignored.
        /// </summary>
        private static void AddSink(AxGraphicsPath.PolyBezierData segment, GeometrySink sink)
        {
            var count = segment.ControlPoints.Length / 3;
            var arr = new BezierSegment[count];

            for (int i = 0; i < count; i++)
            {
                var size = i * 3;

                arr[i] = new BezierSegment
                {
                    Point1 = segment.ControlPoints[size].ToRawVector2(),
                    Point2 = segment.ControlPoints[size + 1].ToRawVector2(),
                    Point3 = segment.ControlPoints[size + 2].ToRawVector2()
                };
            }
            // All segments go to the sink in one call.
            sink.AddBeziers(arr);
        }

        /// <summary>
        /// Same grouping as the untransformed poly-Bezier overload, with every point transformed
        /// first.
        /// </summary>
        private static void AddSinkTransform(AxGraphicsPath.PolyBezierData segment, GeometrySink sink, Quaratia.MathLib.Matrix2D transform)
        {
            var count = segment.ControlPoints.Length / 3;
            var arr = new BezierSegment[count];

            for (int i = 0; i < count; i++)
            {
                var size = i * 3;

                arr[i] = new BezierSegment
                {
                    Point1 = segment.ControlPoints[size].ToRawVector2(transform),
                    Point2 = segment.ControlPoints[size + 1].ToRawVector2(transform),
                    Point3 = segment.ControlPoints[size + 2].ToRawVector2(transform)
                };
            }
            sink.AddBeziers(arr);
        }

        /// <summary>
        /// Picks the string for the current UI culture: an exact locale-name match wins, otherwise
        /// the locale with the highest GetRelatedness score. Because the best score starts at -1,
        /// even a score of 0 is taken, so the result stays empty only when there are no entries.
        /// </summary>
        public static string Name(this LocalizedStrings vals)
        {
            var culture = System.Globalization.CultureInfo.CurrentUICulture; // not using CurrentCulture
            if (vals.FindLocaleName(culture.Name, out var index)) return vals.GetString(index);

            var bestResult = -1;
            var result = string.Empty;

            for (var i = 0; i < vals.Count; i++)
            {
                var loc = new System.Globalization.CultureInfo(vals.GetLocaleName(i));
                var relatedness = GetRelatedness(loc, culture);
                // Strictly greater, so a later entry with an equal score never replaces an earlier
                // one.
                if (relatedness <= bestResult) continue;
                var newResult = relatedness;
                result = vals.GetString(i);
                bestResult = newResult;
            }

            return result;
        }

        /// <summary>
        /// Scores 2 when the key equals the user culture or is a dash-prefix of its tag, 1 when the
        /// trimmed user tag prefixes the key or the key's parent equals the user culture, else 0.
        /// For a user in en-US the user culture becomes en; a key of en scores 2, en-GB scores 1
        /// through the trimmed prefix, and fr scores 0.
        /// </summary>
        private static int GetRelatedness(System.Globalization.CultureInfo keyCulture, System.Globalization.CultureInfo userCulture)
        {
            try
            {
                // if not neutral, use the parent culture
                if (!userCulture.IsNeutralCulture) userCulture = userCulture.Parent;
                var keyTag = keyCulture.Name;
                var userTag = userCulture.Name;

                if (IsPrefixOf(keyTag, userTag) || userCulture.Equals(keyCulture))
                    return 2;
                if (IsPrefixOf(TrimSuffix(userTag), keyTag) || userCulture.Equals(keyCulture.Parent))
                    return 1;
            }
            catch (ArgumentException)
            { /* treat unsupported culture as no match and ignore the ex */ }
            return 0;
        }

        private static string TrimSuffix(string tag)
        {
            // trim the culture suffix off the tag -- en-US -> en, en-Latn-US -> en-Latn, etc...
            var lastDashPos = tag.LastIndexOf('-');
            // A tag without a dash, or with one only at position 0, comes back unchanged.
            return lastDashPos <= 0 ? tag : tag.Substring(0, lastDashPos);
        }

        /// <summary>
        /// True only when prefix is strictly shorter, the tag has a dash right after it, and the
        /// leading characters match ordinally and case-sensitively: en prefixes en-US but not eng
        /// or en itself.
        /// </summary>
        private static bool IsPrefixOf(string prefix, string tag)
        {
            return prefix.Length < tag.Length
                && tag[prefix.Length] == '-'
                && string.CompareOrdinal(prefix, 0, tag, 0, prefix.Length) == 0;
        }

        /// <summary>
        /// Weights outside 1 to 999 throw before any lookup; the message embeds the props and their
        /// raw weight state.
        /// </summary>
        public static SharpDX.DirectWrite.Font ToDWriteTypeface(this FontProps props)
        {
            if(props.Weight<1 || props.Weight > 999) throw new Exception($"Bad FontWeight: {props} - Weight: {props._Weight} OD: {props._WeightOverridden.ToLetter()}{(!props._WeightIndeterminate).ToLetter()}");
            return Dx.DWrite.GetDWriteTypeface(props.Family, props.Style, props.Weight, props.Stretch, props.Name);
        }

        public static FontProps ToAxFontProps(this SharpDX.DirectWrite.Font f)
        {
            var sims = f.Simulations;
            // Family and face names go through Name() so they are chosen for the UI culture;
            // Simulated is set when DirectWrite synthesizes bold or oblique.
            var props = new FontProps(f.FontFamily.FamilyNames.Name(), (int)f.Weight, f.Style.ToAxFontStyle(), (int)f.Stretch, 0) { Name = f.FaceNames.Name(), Simulated = sims.Bold() || sims.Oblique()};
            // The new props are registered under their full typeface name before being returned.
            props.RegisterTypeface(AxPlatform.Information.GetTypefaceFullName(props), "");
            return props;
        }

        /// <summary>
        /// The key comes from the hook's virtual-key code, but modifiers are read through
        /// Modifiers, from GetKeyState, not from the hook struct.
        /// </summary>
        public static AxKeyEventArgs ToAxKeyEventArgs(this KBDLLHOOKSTRUCT hookStruct)
        {
            var e = new AxKeyEventArgs(((int) hookStruct.vkCode).FromVirtualKey());
            var m = Modifiers;
            e.Control = m.Control();
            e.Shift = m.Shift();
            e.Alt = m.Alt();
            return e;
        }

        public static void SetEmergencyBreak(this TextFormat format)
        {
        }

        /// <summary>
        /// Underline maps to Normal because DirectWrite's font style holds only normal, oblique and
        /// italic.
        /// </summary>
        public static SharpDX.DirectWrite.FontStyle ToDWriteFontStyle(this AxFontStyle style)
        {
            switch (style)
            {
                case AxFontStyle.Underline:
                case AxFontStyle.Regular: return SharpDX.DirectWrite.FontStyle.Normal;
                case AxFontStyle.Italic: return SharpDX.DirectWrite.FontStyle.Italic;
                case AxFontStyle.Oblique: return SharpDX.DirectWrite.FontStyle.Oblique;
                default:
                    throw new ArgumentException("Unrecognized fontstyle", nameof(style));
            }
        }

        /// <summary>
        /// Inverse of ToDWriteFontStyle; Normal returns Regular, so Underline does not round-trip.
        /// </summary>
        public static AxFontStyle ToAxFontStyle(this SharpDX.DirectWrite.FontStyle style)
        {
            switch (style)
            {
                case SharpDX.DirectWrite.FontStyle.Italic: return AxFontStyle.Italic;
                case SharpDX.DirectWrite.FontStyle.Normal: return AxFontStyle.Regular;
                case SharpDX.DirectWrite.FontStyle.Oblique: return AxFontStyle.Oblique;
                default:
                    throw new ArgumentException("Unrecognized fontstyle", nameof(style));
            }
        }

        /// <summary>
        /// Initial and Near both become Leading, so Initial comes back as Near from
        /// ToAxStringAlignment.
        /// </summary>
        public static SharpDX.DirectWrite.TextAlignment ToDWriteTextAlignment(this AxStringAlignment val)
        {
            switch (val)
            {
                case AxStringAlignment.Initial:
                case AxStringAlignment.Near: return SharpDX.DirectWrite.TextAlignment.Leading;
                case AxStringAlignment.Far: return SharpDX.DirectWrite.TextAlignment.Trailing;
                case AxStringAlignment.Centre: return SharpDX.DirectWrite.TextAlignment.Center;
                case AxStringAlignment.Justified: return SharpDX.DirectWrite.TextAlignment.Justified;
                default:
                    throw new ArgumentException("Unrecognized alignment", nameof(val));
            }
        }

        /// <summary>
        /// Null passes through as null; a value converts as in the non-nullable overload and throws
        /// on the same inputs.
        /// </summary>
        public static SharpDX.DirectWrite.TextAlignment? ToDWriteTextAlignment(this AxStringAlignment? val)
        {
            if (val.HasValue) return val.Value.ToDWriteTextAlignment();
            return null;
        }

        public static AxStringAlignment ToAxStringAlignment(this SharpDX.DirectWrite.TextAlignment val)
        {
            switch (val)
            {
                case SharpDX.DirectWrite.TextAlignment.Leading: return AxStringAlignment.Near;
                case SharpDX.DirectWrite.TextAlignment.Center: return AxStringAlignment.Centre;
                case SharpDX.DirectWrite.TextAlignment.Trailing: return AxStringAlignment.Far;
                case SharpDX.DirectWrite.TextAlignment.Justified: return AxStringAlignment.Justified;
                default:
                    throw new ArgumentException("Unrecognized alignment", nameof(val));
            }
        }

        public static AxStringAlignment? ToAxStringAlignment(this SharpDX.DirectWrite.TextAlignment? val)
        {
            if (val.HasValue) return val.Value.ToAxStringAlignment();
            return null;
        }

        /// <summary>
        /// Only character-level ellipsis counts; EllipsisWord returns false.
        /// </summary>
        public static bool Ellipsis(this AxStringTrimming trimming) => trimming == AxStringTrimming.EllipsisCharacter;
        public static TrimmingGranularity ToGranularity(this AxStringTrimming trimming)
        {
            switch (trimming)
            {
                case AxStringTrimming.None: return TrimmingGranularity.None;
                case AxStringTrimming.EllipsisCharacter: return TrimmingGranularity.Character;
                case AxStringTrimming.EllipsisWord: return TrimmingGranularity.Word;
                default:
                    throw new ArgumentException("Unrecognized value.", nameof(trimming));
            }
        }

        /// <summary>
        /// One-to-one mapping of the five wrapping modes; anything else throws ArgumentException.
        /// </summary>
        public static WordWrapping ToDWriteWordWrapping(this AxWordWrapping wrapping)
        {
            switch (wrapping)
            {
                case AxWordWrapping.NoWrap: return WordWrapping.NoWrap;
                case AxWordWrapping.WordWrap: return WordWrapping.Wrap;
                case AxWordWrapping.EmergencyBreak: return WordWrapping.EmergencyBreak;
                case AxWordWrapping.WholeWord: return WordWrapping.WholeWord;
                case AxWordWrapping.Character: return WordWrapping.Character;
                default:
                    throw new ArgumentException("Unrecognized value.", nameof(wrapping));
            }
        }

        /// <summary>
        /// Only granularity is set; the delimiter fields keep their defaults.
        /// </summary>
        public static Trimming ToDWriteTrimming(this AxStringTrimming trimming) => new Trimming { Granularity = trimming.ToGranularity() };
        /// <summary>
        /// These are flag tests, so a value with both Bold and Oblique set answers true to both.
        /// </summary>
        public static bool Bold(this FontSimulations sims) => (sims & FontSimulations.Bold) > 0;
        public static bool Oblique(this FontSimulations sims) => (sims & FontSimulations.Oblique) > 0;
        public static bool None(this FontSimulations sims) => sims == FontSimulations.None;

        /// <summary>
        /// Maps to the WIC container GUID, with MemoryBmp sharing Bmp's container. Unsupported
        /// formats throw unless ensureValue is false, in which case Guid.Empty is returned.
        /// </summary>
        public static Guid ToContainerFormat(this AxImageFormat rawFormat, bool ensureValue = true)
        {
            switch (rawFormat)
            {
                case AxImageFormat.Bmp:
                case AxImageFormat.MemoryBmp:
                    return ContainerFormatGuids.Bmp;
                case AxImageFormat.Gif:
                    return ContainerFormatGuids.Gif;
                case AxImageFormat.Jpeg:
                    return ContainerFormatGuids.Jpeg;
                case AxImageFormat.Png:
                    return ContainerFormatGuids.Png;
                case AxImageFormat.Tiff:
                    return ContainerFormatGuids.Tiff;
                default:
                    if (ensureValue) throw new ArgumentOutOfRangeException(nameof(rawFormat));

                    return Guid.Empty;
            }
        }

        /// <summary>
        /// Enters Direct2D's multithread lock on the factory; the action handed to the returned
        /// Trapper leaves the lock and releases the queried interface, so the result belongs in a
        /// using block on the same thread.
        /// </summary>
        public static IDisposable Lock(this SharpDX.Direct2D1.Factory factory)
        {
            var multithread = factory.QueryInterface<SharpDX.Direct2D1.Multithread>();
            multithread.Enter();

            return new Quaratia.Utils.Trapper(() => {
                multithread.Leave();
                multithread.Dispose();
            }, null);
        }

        /// <summary>
        /// BeginDraw runs now and EndDraw is handed to the returned Trapper; Direct2D requires
        /// every BeginDraw on a target to be matched by EndDraw and not nested.
        /// </summary>
        public static IDisposable TrapDraw(this RenderTarget target)
        {
            target.BeginDraw();
            return new Quaratia.Utils.Trapper(target.EndDraw, null);
        }
        /// <summary>
        /// Saves the target's drawing state, such as its transform and antialias mode, into a new
        /// state block; the Trapper action restores that state and then disposes the block, so
        /// changes made inside the scope are undone.
        /// </summary>
        public static IDisposable TrapSave(this RenderTarget target)
        {
            var block = new DrawingStateBlock(Dx.D2D.Factory);
            target.SaveDrawingState(block);
            return new Quaratia.Utils.Trapper(() => {
                target.RestoreDrawingState(block);
                block.Dispose();
            }, null);
        }

        /// <summary>
        /// TextRange takes a start and a length, both copied from the range.
        /// </summary>
        public static SharpDX.DirectWrite.TextRange ToTextRange(this Quaratia.Core.Utils.Range r) => new SharpDX.DirectWrite.TextRange(r.Start, r.Length);

        /// <summary>
        /// One-to-one button mapping; unknown values throw ArgumentException.
        /// </summary>
        public static AxMouseButtons ToAxMouseButton(this MouseButton button)
        {
            switch (button)
            {
                case MouseButton.LeftButton: return AxMouseButtons.Left;
                case MouseButton.MiddleButton: return AxMouseButtons.Middle;
                case MouseButton.None: return AxMouseButtons.None;
                case MouseButton.RightButton: return AxMouseButtons.Right;
                case MouseButton.XButton1: return AxMouseButtons.XButton1;
                case MouseButton.XButton2: return AxMouseButtons.XButton2;
                default:
                    throw new ArgumentException("Unrecognized mouse button", nameof(button));
            }
        }

        /// <summary>
        /// Reports a single button by priority Left, Right, Middle, XButton1, XButton2; with left
        /// and right both held only Left is returned.
        /// </summary>
        public static AxMouseButtons ToAxMouseButton(this MouseInputKeyStateFlags mk)
        {
            if (mk.LeftButton()) return AxMouseButtons.Left;
            if (mk.RightButton()) return AxMouseButtons.Right;
            if (mk.MiddleButton()) return AxMouseButtons.Middle;
            if (mk.XButton1()) return AxMouseButtons.XButton1;
            if (mk.XButton2()) return AxMouseButtons.XButton2;
            return AxMouseButtons.None;
        }

        public static bool LeftButton(this MouseInputKeyStateFlags m) => m.HasFlag(MouseInputKeyStateFlags.MK_LBUTTON);
        public static bool RightButton(this MouseInputKeyStateFlags m) => m.HasFlag(MouseInputKeyStateFlags.MK_RBUTTON);
        public static bool Shift(this MouseInputKeyStateFlags m) => m.HasFlag(MouseInputKeyStateFlags.MK_SHIFT);
        public static bool Control(this MouseInputKeyStateFlags m) => m.HasFlag(MouseInputKeyStateFlags.MK_CONTROL);
        public static bool MiddleButton(this MouseInputKeyStateFlags m) => m.HasFlag(MouseInputKeyStateFlags.MK_MBUTTON);
        public static bool XButton1(this MouseInputKeyStateFlags m) => m.HasFlag(MouseInputKeyStateFlags.MK_XBUTTON1);
        public static bool XButton2(this MouseInputKeyStateFlags m) => m.HasFlag(MouseInputKeyStateFlags.MK_XBUTTON2);

        /// <summary>
        /// Click count is 2 here, 1 for a button packet, and 1 or 0 for a move packet by
        /// IsButtonDown. Each point is offset, then divided by scale: point (200, 100) with offset
        /// (0, 0) and scale 2 gives (100, 50). GetMessageTime gives the time of the last message
        /// retrieved, so these must run while that message is handled.
        /// </summary>
        public static MouseEventArgs ToMouseEventArgs(this MouseDoubleClickPacket packet, float scale = 1, Platform.Drawing.Point offset = new Platform.Drawing.Point()) => new MouseEventArgs(packet.Button.ToAxMouseButton(), 2, (packet.Point.ToAxPoint() + offset) / scale, 0, 0, Win32Wrapper.User32.User32Methods.GetMessageTime());
        public static MouseEventArgs ToMouseEventArgs(this MouseButtonPacket packet, float scale = 1, Platform.Drawing.Point offset = new Platform.Drawing.Point()) => new MouseEventArgs(packet.Button.ToAxMouseButton(), 1, (packet.Point.ToAxPoint() + offset) / scale, 0, 0, Win32Wrapper.User32.User32Methods.GetMessageTime());
        public static MouseEventArgs ToMouseEventArgs(this MousePacket packet, float scale = 1, Platform.Drawing.Point offset = new Platform.Drawing.Point()) => new MouseEventArgs(packet.InputState.ToAxMouseButton(), packet.IsButtonDown ? 1 : 0, (packet.Point.ToAxPoint() + offset) / scale, 0, 0, Win32Wrapper.User32.User32Methods.GetMessageTime());

        /// <summary>
        /// Vertical deltas are scaled and truncated to int; horizontal ones are scaled, negated and
        /// kept as float. WheelDelta 120 at scale 1.5 gives deltaY 180 vertically, or deltaX -180
        /// horizontally. The location is used as given, not offset or divided.
        /// </summary>
        public static MouseEventArgs ToMouseEventArgs(this MouseWheelPacket packet, Platform.Drawing.Point loc, float scale = 1)
        {
            float deltaX;
            int deltaY;

            if (packet.IsVertical)
            {
                var d = (int)(packet.WheelDelta * scale);
                deltaY = d;
                deltaX = 0;
            }
            else
            {
                var d = -packet.WheelDelta * scale;
                deltaY = 0;
                deltaX = d;
            }
            return new MouseEventArgs(AxMouseButtons.None, 0, loc, deltaX, deltaY, Win32Wrapper.User32.User32Methods.GetMessageTime());
        }

        /// <summary>
        /// No buttons, clicks or wheel deltas; only location, magnification and the finish flag
        /// reach the event.
        /// </summary>
        public static MouseEventArgs ToMouseEventArgs(this GestureInfo info, Platform.Drawing.Point loc, double magnification, bool finish = false) => new MouseEventArgs(AxMouseButtons.None, 0, loc, 0, 0, Win32Wrapper.User32.User32Methods.GetMessageTime(), magnification, finish);

        /// <summary>
        /// GetKeyState reports key state as of the message being processed, not the live keyboard,
        /// so modifiers match the key event itself; VK_MENU is the Alt key.
        /// </summary>
        private static void SetModifiers(AxKeyEventArgs e)
        {
            e.Shift = Win32Wrapper.User32.User32Methods.GetKeyState((VirtualKey)VirtualKey.VK_SHIFT).IsPressed;
            e.Control = Win32Wrapper.User32.User32Methods.GetKeyState((VirtualKey)VirtualKey.VK_CONTROL).IsPressed;
            e.Alt = Win32Wrapper.User32.User32Methods.GetKeyState((VirtualKey)VirtualKey.VK_MENU).IsPressed;
        }
        /// <summary>
        /// Combines Shift, Control and Alt flags from GetKeyState, read afresh on every access.
        /// </summary>
        public static Constants.AxKeys Modifiers
        {
            get
            {
                var modifiers = Constants.AxKeys.None;
                if (Win32Wrapper.User32.User32Methods.GetKeyState((VirtualKey)VirtualKey.VK_SHIFT).IsPressed) modifiers |= Constants.AxKeys.Shift;
                if (Win32Wrapper.User32.User32Methods.GetKeyState((VirtualKey)VirtualKey.VK_CONTROL).IsPressed) modifiers |= Constants.AxKeys.Control;
                if (Win32Wrapper.User32.User32Methods.GetKeyState((VirtualKey)VirtualKey.VK_MENU).IsPressed) modifiers |= Constants.AxKeys.Alt;
                return modifiers;
            }
        }

        public static AxKeyEventArgs ToKeyEventArgs(this KeyPacket packet, bool usePreProcessKey)
        {
            // When requested and present, the IME pre-process key replaces the packet's key.
            var keyEvt = new AxKeyEventArgs(((int)((usePreProcessKey && packet.ImePreProcessKey.HasValue) ? packet.ImePreProcessKey.Value : packet.Key)).FromVirtualKey());
            SetModifiers(keyEvt);
            return keyEvt;
        }

        public static AxKeyEventArgs ToKeyEventArgs(this KeyCharPacket packet)
        {
            // Uses the packet's virtual key, with modifiers read the same way as for key-down
            // packets.
            var keyEvt = new AxKeyEventArgs(((int)packet.Key).FromVirtualKey());
            SetModifiers(keyEvt);
            return keyEvt;
        }

        /// <summary>
        /// Characters typed with Ctrl or Alt held give null, so they are not treated as text.
        /// Surrogate values are passed on as single code units. ConvertFromUtf32 throws for values
        /// above 0x10FFFF.
        /// </summary>
        public static AxTextInputEventArgs ToAxTextInputEventArgs(this KeyCharPacket packet)
        {
            var controlPressed = Win32Wrapper.User32.User32Methods.GetKeyState((VirtualKey)VirtualKey.VK_CONTROL).IsPressed;
            var altPressed = Win32Wrapper.User32.User32Methods.GetKeyState((VirtualKey)VirtualKey.VK_MENU).IsPressed;
            // Lone surrogate code units are cast directly because ConvertFromUtf32 throws for the
            // surrogate range. The conversion runs before the modifier test, so an out-of-range
            // code throws even with Ctrl or Alt held.
            var character = (packet.CharCode >= 0xD800 && packet.CharCode <= 0xDFFF) ? ((char)packet.CharCode).ToString() : char.ConvertFromUtf32(packet.CharCode);
            return (controlPressed || altPressed) ? null : new AxTextInputEventArgs(character);
        }

        /// <summary>
        /// Each wrapper creates a new provider; a COM data object is first wrapped in a WinForms
        /// DataObject.
        /// </summary>
        public static AxDataObject ToAxDataObject(this System.Windows.Forms.DataObject dataObj) => new AxDataObject(new DxDataObjectProvider(dataObj));
        public static AxDataObject ToAxDataObject(this System.Windows.Forms.IDataObject dataObj) => new AxDataObject(new DxDataObjectProvider(dataObj));
        public static AxDataObject ToAxDataObject(this System.Runtime.InteropServices.ComTypes.IDataObject dataObj) => new AxDataObject(new DxDataObjectProvider(new System.Windows.Forms.DataObject(dataObj)));
        /// <summary>
        /// Expects the provider's native object to be a COM IDataObject; the cast throws
        /// InvalidCastException otherwise.
        /// </summary>
        public static System.Runtime.InteropServices.ComTypes.IDataObject ToDxDataObject(this AxDataObject axDataObject) => (System.Runtime.InteropServices.ComTypes.IDataObject)axDataObject.Provider.NativeObject;
        /// <summary>
        /// 96 DPI is scale 1, and DpiX 144 gives 1.5; only the horizontal DPI is used.
        /// </summary>
        public static float Scale(this DpiPacket packet) => packet.DpiX / 96f;

        /// <summary>
        /// Reads the window class's background brush handle and fetches its LOGBRUSH with GetObject
        /// to get the color. If GetObject fills nothing, lb keeps its zeroed default and color
        /// value 0 is converted.
        /// </summary>
        public static AxColor GetBackgroundColor(this EventedWindowCore win)
        {
            var handle = Win32Wrapper.User32.User32Helpers.GetClassLongPtr(win.Handle, Win32Wrapper.User32.ClassLongFlags.GCLP_HBRBACKGROUND);

            // GetObject needs the buffer size, taken from the marshalled layout of LOGBRUSH.
            int size = Marshal.SizeOf(typeof(LOGBRUSH));
            LOGBRUSH lb = new();

            unsafe
            {
                Win32Wrapper.Gdi32.Gdi32Methods.GetObject(handle, size, (IntPtr)(&lb));
            }
            return AxColor.FromArgb(lb.lbColor);
        }

        /// <summary>
        /// The Target option lets bitmaps made with these properties serve as Direct2D render
        /// targets, in BGRA with premultiplied alpha.
        /// </summary>
        public static BitmapProperties1 DEFAULT_BITMAP_PROPERTIES = new BitmapProperties1
        {
            BitmapOptions = BitmapOptions.Target,
            PixelFormat = new SharpDX.Direct2D1.PixelFormat(SharpDX.DXGI.Format.B8G8R8A8_UNorm, SharpDX.Direct2D1.AlphaMode.Premultiplied)
        };

        /// <summary>
        /// Same format and alpha mode as DEFAULT_BITMAP_PROPERTIES, for calls that need only a
        /// pixel format.
        /// </summary>
        public static SharpDX.Direct2D1.PixelFormat DEFAULT_PIXEL_FORMAT = new SharpDX.Direct2D1.PixelFormat(SharpDX.DXGI.Format.B8G8R8A8_UNorm, SharpDX.Direct2D1.AlphaMode.Premultiplied);

        /// <summary>
        /// Values of LOGBRUSH.lbStyle as GetObject fills them; BS_HOLLOW and BS_NULL share a value.
        /// </summary>
        public enum BrushStyle : uint
        {
            BS_SOLID = 0,
            BS_HOLLOW = 1,
            BS_NULL = 1,
            BS_HATCHED = 2,
            BS_PATTERN = 3,
            BS_INDEXED = 4,
            BS_DIBPATTERN = 5,
            BS_DIBPATTERNPT = 6,
            BS_PATTERN8X8 = 7,
            BS_DIBPATTERN8X8 = 8,
            BS_MONOPATTERN = 9
        }

        /// <summary>
        /// Values of LOGBRUSH.lbHatch for hatched brushes.
        /// </summary>
        public enum HatchStyle
        {
            HS_HORIZONTAL = 0,
            HS_VERTICAL = 1,
            HS_FDIAGONAL = 2,
            HS_BDIAGONAL = 3,
            HS_CROSS = 4,
            HS_DIAGCROSS = 5
        }

        /// <summary>
        /// Field order follows the GDI LOGBRUSH layout so GetObject can write into it through a
        /// pointer.
        /// </summary>
        private struct LOGBRUSH
        {
            public BrushStyle lbStyle;
            public uint lbColor;
            public HatchStyle lbHatch;
        }
    }
}
