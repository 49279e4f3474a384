// Stand-in for the desktop application's GestureId values (not in this repository); the values are the ones the code names.
namespace Quaratia.Win32Wrapper.Windows
{
    public enum GestureId : uint
    {
        BEGIN = 1,
        END = 2,
        ZOOM = 3,
    }
}
