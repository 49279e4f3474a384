// Stand-in for the desktop application's AxMessageBoxIcon values (not in this repository); the values are the ones the code names.
namespace Quaratia.Platform
{
    public enum AxMessageBoxIcon
    {
        None = 0,
        Warning = 48,
    }
}
