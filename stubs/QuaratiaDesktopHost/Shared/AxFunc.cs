// Stand-in for the desktop application's function delegate, Quaratia.Linq.AxFunc (not in this repository).
namespace Quaratia.Linq
{
    public delegate TResult AxFunc<in T, out TResult>(T arg);
}
