// Stand-in for the desktop application's AxDialogResult values (not in this repository); the values are the ones the code names.
namespace Quaratia.Platform
{
    public enum AxDialogResult
    {
        None = 0,
        OK = 1,
        Cancel = 2,
        Yes = 6,
        No = 7,
    }
}
