// Stand-in for the desktop application's MouseButton values (not in this repository); the values are the ones the code names.
namespace Quaratia.Win32Wrapper.Windows
{
    public enum MouseButton
    {
        None,
        LeftButton,
        RightButton,
        MiddleButton,
        XButton1,
        XButton2,
    }
}
