// Stand-in for the desktop application's layout alignment (not in this repository).
namespace Quaratia.Platform.Controls
{
    public enum LayoutAlignment
    {
        Near,
        Center,
        Far,
    }
}
