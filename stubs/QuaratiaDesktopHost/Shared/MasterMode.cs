// Stand-in for the desktop application's master behaviours (not in this repository).
namespace Quaratia.DocumentModel
{
    public enum MasterMode
    {
        Normal,
        Background,
        CustomWidget,
    }
}
