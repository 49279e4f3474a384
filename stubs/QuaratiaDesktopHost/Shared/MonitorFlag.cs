// Stand-in for the desktop application's MonitorFlag values (not in this repository); the values are the ones the code names.
namespace Quaratia.Win32Wrapper.User32
{
    public enum MonitorFlag : uint
    {
        Null = 0,
        Primary = 1,
        Nearest = 2,
    }
}
