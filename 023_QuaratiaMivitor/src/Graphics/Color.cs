/*
 * Color with four double channels, which the converter fills with the source channel values
 * divided by 255.
 */
namespace Quaratia.Mivitor.Graphics
{
    [TsExport]
    struct Color
    {
        public double R { get; set; }
        public double G { get; set; }
        public double B { get; set; }
        public double A { get; set; }
    }
}
