// Stand-in for the desktop application's LockingModel values (not in this repository); the values are the ones the code names.
namespace Quaratia.Platform
{
    public enum LockingModel
    {
        Greedy,
    }
}
