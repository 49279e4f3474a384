// Stand-in for the desktop application's AxMessageBoxButtons values (not in this repository); the values are the ones the code names.
namespace Quaratia.Platform
{
    public enum AxMessageBoxButtons
    {
        OK = 0,
        OkCancel = 1,
        YesNo = 4,
    }
}
