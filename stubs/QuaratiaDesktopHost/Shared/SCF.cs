// Stand-in for the desktop application's SCF values (not in this repository); the values are the ones the code names.
namespace Quaratia.Win32Wrapper
{
    public enum SCF
    {
        SCF_SELECTION = 1,
    }
}
