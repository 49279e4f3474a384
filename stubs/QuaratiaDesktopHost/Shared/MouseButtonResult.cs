// Stand-in for the desktop application's MouseButtonResult values (not in this repository); the values are the ones the code names.
namespace Quaratia.Win32Wrapper.Windows
{
    public enum MouseButtonResult
    {
        Default,
        MarkedHandled,
    }
}
