// Stand-in for the desktop application's WindowsMessage values (not in this repository); the values are the ones the code names.
namespace Quaratia.Win32Wrapper.User32
{
    public enum WindowsMessage : uint
    {
        WM_CHAR = 0x0102,
        WM_SYSCHAR = 0x0106,
        WM_IME_STARTCOMPOSITION = 0x010D,
        WM_IME_CHAR = 0x0286,
    }
}
