/*
 * Small vector helpers on drawing points: a gradient vector's direction, taken from Atan2 of Y
 * then X, and the dot product of two points treated as vectors.
 */
using Quaratia.MathLib;
using Drawing = Quaratia.Platform.Drawing;

using System;
using System.Linq;

namespace Quaratia.Mivitor.Extensions {
    internal static class PointExtensions {
        internal static double GradientAngle(this Drawing.Point from, Drawing.Point to) {
            Drawing.Point gradientVector = to - from;
            return gradientVector.GradientAngle();
        }

        internal static double GradientAngle(this Drawing.Point gradientVector) {
            // Atan2 returns radians in -π..π before conversion; (0,1) gives π/2 and (-1,0) gives
            // π.
            return MathAdditions.ToDegrees(Math.Atan2(gradientVector.Y, gradientVector.X));
        }

        internal static double Multiply(this Drawing.Point p1, Drawing.Point p2) {
            return p1.X * p2.X + p1.Y * p2.Y;
        }
    }
}
