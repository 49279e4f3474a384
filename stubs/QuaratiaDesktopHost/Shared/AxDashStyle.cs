// Stand-in for the desktop application's dash styles of the drawing layer (not in this repository).
namespace Quaratia.Platform
{
    public enum AxDashStyle
    {
        Solid,
        Dot,
        PrivateShortDash,
        PrivateLongDash,
    }
}
