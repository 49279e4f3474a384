// Stand-in for the desktop application's paragraph list types (not in this repository).
namespace Quaratia.ObjectPersistanceContext
{
    public enum TextListType
    {
        None,
        Ordered,
        Bullet,
    }
}
