// Stand-in for the desktop application's one-argument callback type (not in this repository).
namespace Quaratia.Utils
{
    public delegate void AxAction<T>(T arg);
}
