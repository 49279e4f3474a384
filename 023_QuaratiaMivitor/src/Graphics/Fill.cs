/*
 * Fill hierarchy: a base with kind and enabled flag, extended by solid color, linear and radial
 * gradient, and image pattern fills.
 */
using System;

using Newtonsoft.Json;

namespace Quaratia.Mivitor.Graphics {
    internal class Fill {
        public FillType Type { get; set; }
        public bool Enabled { get; set; }

    }

    internal class GradientFill : Fill {

        public GradientType GradientType { get; set; }

        public Point From { get; set; }
        public Point To { get; set; }
        /// <summary>
        /// A different type from the drawing-layer GradientStop that the Rescale extension works
        /// on; each stop here has a Location as well as an Offset.
        /// </summary>
        public GradientStop[] Stops { get; set; }
    }

    internal class LinearGradientFill : GradientFill { }

    /// <summary>
    /// Radial variant adds only EllipseLength to the shared From, To and Stops.
    /// </summary>
    internal class RadialGradientFill : GradientFill
    {
        public double EllipseLength { get; set; }
    }

    internal class PatternFill : Fill {

        public PatternFillType PatternFillType { get; set; }

        public string Image { get; set; }

        /// <summary>
        /// Image is actually canonical hash; needs
        /// to be eventually mapped to valid data URI.
        /// </summary>
        public bool IsHash { get; set; }

        public Alignment Alignment { get; set; }
    }

    internal class GradientStop {
        public Point Location { get; set; }
        public double Offset { get; set; }
        public Color Color { get; set; }
    }

    internal class SolidFill : Fill {

        public Color Color { get; set; }
    }
}
