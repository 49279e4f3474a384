// Stand-in for the desktop application's file access modes (not in this repository).
namespace Quaratia.IO
{
    public enum AccessMode
    {
        ReadWrite,
        ReadOnly,
    }
}
