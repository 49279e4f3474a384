// Stand-in for the desktop application's ActivateOptions values (not in this repository); the values are the ones the code names.
namespace Quaratia.Win32Wrapper.Shell
{
    public enum ActivateOptions
    {
        AO_NONE = 0,
    }
}
