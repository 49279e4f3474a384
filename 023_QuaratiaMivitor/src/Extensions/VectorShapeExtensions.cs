/*
 * Recognizes path shapes that are really circles or rectangles. Both checks need a PathShape with
 * exactly one closed path of exactly four segments; IsCircle then needs every segment to be a
 * Bezier whose handles pass HasCircleCurvature, while IsRectangle needs Bezier segments and tests
 * only their four end points for right angles in any of three cyclic orders.
 */
using System;
using System.Linq;

namespace Quaratia.Mivitor.Extensions {
    internal static class VectorShapeExtensions {

        /// <summary>
        /// 4/3·(√2−1) ≈ 0.5523, the well-known handle length for a unit-radius quarter circle drawn
        /// as one cubic Bezier.
        /// </summary>
        private static readonly double ApproximateCircleCurvature = 4.0 / 3 * (Math.Sqrt(2) - 1);
        private const double CIRCLE_CURVATURE_TOLERANCE = 0.001;

        public static bool IsCircle(this Graphics.Shape shape)
        {
            Graphics.PathShape path = shape as Graphics.PathShape;
            if (path == null)
            {
                return false;
            }

            if (path.Paths == null || path.Paths.Length != 1)
            {
                return false;
            }

            Graphics.Path singlePath = path.Paths[0];
            if (!singlePath.Closed)
            {
                return false;
            }

            if (singlePath.Data == null || singlePath.Data.Length != 4)
            {
                return false;
            }

            // Any segment that is not a Bezier, or lacks a handle, fails the whole check.
            return singlePath.Data.All(segment => HasCircleCurvature(segment));
        }

        public static bool HasCircleCurvature(this Graphics.PathData segment)
        {
            Graphics.BezierData bezier = segment as Graphics.BezierData;
            if (bezier == null)
            {
                return false;
            }

            Graphics.Point? higherHandle = bezier.HigherHandle;
            Graphics.Point? lowerHandle = bezier.LowerHandle;
            
            if (!higherHandle.HasValue || !lowerHandle.HasValue)
            {
                return false;
            }

            Graphics.Point higher = higherHandle.Value;
            Graphics.Point lower = lowerHandle.Value;

            // Uses raw handle coordinates: higher (1, 0.4477) and lower (0, 0) give |1 − 0.4477| =
            // 0.5523, within 0.001, so true; a segment missing either handle is false.
            return Math.Abs(Math.Abs(Math.Abs(higher.X - lower.X) - Math.Abs(higher.Y - lower.Y)) - ApproximateCircleCurvature) < CIRCLE_CURVATURE_TOLERANCE;
        }

        // https://www.swisseduc.ch/informatik/theoretische_informatik/qc-subiso/scripts/geometry.js
        private const double RECTANGLE_ANGLE_TOLERANCE = 0.001;

        public static bool IsRectangle(this Graphics.Shape shape)
        {
            Graphics.PathShape path = shape as Graphics.PathShape;
            if (path == null)
            {
                return false;
            }

            if (path.Paths == null || path.Paths.Length != 1)
            {
                return false;
            }

            Graphics.Path singlePath = path.Paths[0];
            if (!singlePath.Closed)
            {
                return false;
            }

            if (singlePath.Data == null || singlePath.Data.Length != 4)
            {
                return false;
            }

            if (singlePath.Data.Any(pathData => !(pathData is Graphics.BezierData)))
            {
                return false;
            }

            // Only the To points are read; handle positions do not affect the rectangle test.
            Graphics.Point point1 = (singlePath.Data[0] as Graphics.BezierData).To;
            Graphics.Point point2 = (singlePath.Data[1] as Graphics.BezierData).To;
            Graphics.Point point3 = (singlePath.Data[2] as Graphics.BezierData).To;
            Graphics.Point point4 = (singlePath.Data[3] as Graphics.BezierData).To;

            return IsRectangleAnyOrder(point1, point2, point3, point4);
        }

        private static bool IsRectangleAnyOrder(Graphics.Point a, Graphics.Point b, Graphics.Point c, Graphics.Point d)
        {
            // With d held last, these three sequences are the only distinct ways to walk four
            // points around a quadrilateral, so any corner order in the path is accepted.
            return IsRectangle(a, b, c, d) || IsRectangle(b, c, a, d) || IsRectangle(c, a, b, d);
        }

        private static bool IsRectangle(Graphics.Point a, Graphics.Point b, Graphics.Point c, Graphics.Point d)
        {
            // Checks the angles at b, c and d; three right angles in a quadrilateral force the
            // fourth.
            return IsOrthogonal(a, b, c) && IsOrthogonal(b, c, d) && IsOrthogonal(c, d, a);
        }

        private static bool IsOrthogonal(Graphics.Point a, Graphics.Point b, Graphics.Point c)
        {
            // A dot product within 0.001 of zero counts as a right angle.
            return Math.Abs((b.X - a.X) * (b.X - c.X) + (b.Y - a.Y) * (b.Y - c.Y)) <= RECTANGLE_ANGLE_TOLERANCE;
        }
    }
}
