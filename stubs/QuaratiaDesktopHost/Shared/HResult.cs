// Stand-in for the desktop application's HResult values (not in this repository); the values are the ones the code names.
namespace Quaratia.Win32Wrapper.Core
{
    public enum HResult
    {
        Ok = 0,
    }
}
