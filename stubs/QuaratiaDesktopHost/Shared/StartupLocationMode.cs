// Stand-in for the desktop application's StartupLocationMode values (not in this repository); the values are the ones the code names.
namespace Quaratia.Platform
{
    public enum StartupLocationMode
    {
        Default,
        CenterOwner,
        RightTopOwner,
        RightBottomOwner,
        BottomOwner,
        CenterPrimaryScreen,
        AtMouseLocation,
    }
}
