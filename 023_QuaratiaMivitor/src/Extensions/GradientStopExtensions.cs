/*
 * Turns gradient stop offsets measured along a from-to line into fractions of a rectangle's extent
 * along that line, and reports the line's angle. Rescale maps both endpoints through the
 * rectangle's matrix, then RescaledStops projects each stop onto that vector relative to the
 * rectangle's center and clamps to 0..1.
 */
using Drawing = Quaratia.Platform.Drawing;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Quaratia.Mivitor.Extensions {
    internal static class GradientStopExtensions {
        internal static IEnumerable<Drawing.GradientStop> Rescale(this IEnumerable<Drawing.GradientStop> stops,
            Drawing.IRect rect, Drawing.Point from, Drawing.Point to, out double angle) 
        {
            Drawing.Point startPoint = rect.Matrix * from;
            Drawing.Point endPoint = rect.Matrix * to;

            return RescaledStops(rect, startPoint, endPoint, stops, out angle);
        }

        private static IEnumerable<Drawing.GradientStop> RescaledStops(Drawing.IRect rect,
            Drawing.Point point1, Drawing.Point point2,
            IEnumerable<Drawing.GradientStop> stops, out double angle) 
        {
            Drawing.Point vector = point2 - point1;
            angle = vector.GradientAngle();

            double length = vector.LengthSquare();
            double distance = (point1 - rect.Center).Multiply(vector);
            double diagonal1 = (rect.TopLeft - rect.Center).Multiply(vector);
            double diagonal2 = (rect.TopRight - rect.Center).Multiply(vector);
            // Every dot product above is scaled by the vector's length; maxDiagonal is the
            // rectangle's half-extent along the vector on that same scale.
            double maxDiagonal = Math.Max(Math.Abs(diagonal1), Math.Abs(diagonal2));

            List<Drawing.GradientStop> rescaledStops = new List<Drawing.GradientStop>();
            foreach (var stop in stops) {
                // Example: a square from -1 to 1, from (-1,0), to (1,0): length 4, distance -2,
                // maxDiagonal 2, so offset 0.5 gives (-2+2+2)/4 = 0.5.
                double o = (distance + stop.OffsetFraction * length + maxDiagonal) / (2 * maxDiagonal);
                if (o > 1) {
                    o = 1;
                } else if (o < 0) {
                    o = 0;
                }

                rescaledStops.Add(new Drawing.GradientStop(o, stop.Color));
            }

            return rescaledStops;
        }
    }
}
