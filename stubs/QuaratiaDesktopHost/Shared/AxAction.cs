// Stand-in for the desktop application's parameterless callback type (not in this repository).
namespace Quaratia.Utils
{
    public delegate void AxAction();
}
