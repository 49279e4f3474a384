// Stand-in for the desktop application's FileCreationDisposition values (not in this repository); the values are the ones the code names.
namespace Quaratia.Win32Wrapper.Kernel32
{
    public enum FileCreationDisposition : uint
    {
        OPEN_EXISTING = 3,
    }
}
