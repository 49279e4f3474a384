using SharpDX.DirectWrite;

namespace Quaratia.Platform.Win32.Direct2d.Text
{
    /// <summary>
    /// Applied to an individual line by a text layout, along with a cumulative shunt that applies to all
    /// lines after that line.
    /// </summary>
    public struct ShuntedLineMetrics
    {
        public LineMetrics Metrics { get; set; }
        /// <summary>
        /// The shunt for this line alone, while CumulativeShunt is added to every later line.
        /// </summary>
        public float LineShunt { get; set; }
        public float CumulativeShunt { get; set; }
    }
}
