// Stand-in for the desktop application's number helpers, Quaratia.Utilities (not in this repository).
using System;

namespace Quaratia.Utilities
{
    public static partial class NumberExtensions
    {
        public const double DELTA = 0.0001;

        public static bool DeltaEqualsZero(this double value) => Math.Abs(value) < DELTA;

        /// <summary>Rounds to two decimals, the precision the document keeps for angles.</summary>
        public static double Round(this double value) => Math.Round(value, 2);

        /// <summary>Brings an angle in degrees into the range 0 (included) to 360 (excluded).</summary>
        public static double NormalizeRotation(this double degrees)
        {
            double normalized = degrees % 360;
            return normalized < 0 ? normalized + 360 : normalized;
        }
    }
}
