// Stand-in for the desktop application's AxFormWindowState values (not in this repository); the values are the ones the code names.
namespace Quaratia.Platform
{
    public enum AxFormWindowState
    {
        Normal,
        Minimized,
        Maximized,
    }
}
