// Stand-in for the desktop application's ShowWindowCommands values (not in this repository); the values are the ones the code names.
namespace Quaratia.Win32Wrapper.User32
{
    public enum ShowWindowCommands
    {
        SW_HIDE = 0,
        Normal = 1,
        ShowMinimized = 2,
        Maximized = 3,
        SW_SHOW = 5,
        Minimized = 6,
    }
}
