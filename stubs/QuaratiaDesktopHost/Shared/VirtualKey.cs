// Stand-in for the desktop application's VirtualKey values (not in this repository); the values are the ones the code names.
namespace Quaratia.Win32Wrapper.User32
{
    public enum VirtualKey
    {
        BACK = 0x08,
        TAB = 0x09,
        RETURN = 0x0D,
        SHIFT = 0x10,
        CONTROL = 0x11,
        MENU = 0x12,
        END = 0x23,
        HOME = 0x24,
        LEFT = 0x25,
        UP = 0x26,
        RIGHT = 0x27,
        DOWN = 0x28,
        INSERT = 0x2D,
        DELETE = 0x2E,
        A = 0x41,
        C = 0x43,
        V = 0x56,
        X = 0x58,
        Y = 0x59,
        Z = 0x5A,
        VK_SHIFT = SHIFT,
        VK_CONTROL = CONTROL,
        VK_MENU = MENU,
    }
}
