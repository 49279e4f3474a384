// Stand-in for the desktop application's predicate delegate, Quaratia.Linq.AxPredicate (not in this repository).
namespace Quaratia.Linq
{
    public delegate bool AxPredicate<in T>(T obj);
}
