// Stand-in for the desktop application's general helpers class Quaratia.Linq.Quaratia (not in this
// repository), which part 010 imports with "using static".
namespace Quaratia.Linq
{
    public static partial class Quaratia
    {
    }
}
