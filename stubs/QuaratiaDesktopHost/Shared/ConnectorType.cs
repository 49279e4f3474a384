// Stand-in for the desktop application's connector routing kinds; the curve names share values with the routing names (not in this repository).
namespace Quaratia.Platform
{
    public enum ConnectorType
    {
        Rounded,
        Sharp,
        StraightLine,
        Curved,
        Arc = Rounded,
        Line = Sharp,
        Quadratic = StraightLine,
        Cubic = Curved,
    }
}
