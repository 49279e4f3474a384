// Stand-in for the desktop application's HitTestResult values (not in this repository); the values are the ones the code names.
namespace Quaratia.Win32Wrapper.User32
{
    public enum HitTestResult
    {
        Client = 1,
        Left = 10,
        Right = 11,
        Top = 12,
        TopLeft = 13,
        TopRight = 14,
        Bottom = 15,
        BottomLeft = 16,
        BottomRight = 17,
    }
}
