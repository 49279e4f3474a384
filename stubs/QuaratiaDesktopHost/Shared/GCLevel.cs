// Stand-in for the desktop application's GCLevel values (not in this repository); the values are the ones the code names.
namespace Quaratia.GarbageCollection
{
    public enum GCLevel
    {
        None,
    }
}
