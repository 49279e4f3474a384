/*
 * Blur effect with a radius, where BlurType chooses between a layer blur and a backdrop blur.
 */
namespace Quaratia.Mivitor.Graphics
{
    [TsExport]
    class Blur : Effect
    {
        public BlurType BlurType { get; set; }
        public double Radius { get; set; }
    }
}
