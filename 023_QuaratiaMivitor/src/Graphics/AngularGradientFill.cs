/*
 * A gradient fill that adds a FromAngle value to the inherited gradient settings.
 */
namespace Quaratia.Mivitor.Graphics
{
    [TsExport]
    class AngularGradientFill : GradientFill
    {
        public double FromAngle { get; set; }
    }
}
