// Stand-in for the desktop application's ClassLongFlags values (not in this repository); the values are the ones the code names.
namespace Quaratia.Win32Wrapper.User32
{
    public enum ClassLongFlags
    {
        GCLP_HBRBACKGROUND = -10,
    }
}
