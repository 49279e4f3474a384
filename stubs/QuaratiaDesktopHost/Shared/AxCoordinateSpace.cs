// Stand-in for the desktop application's AxCoordinateSpace values (not in this repository); the values are the ones the code names.
namespace Quaratia.Platform.Drawing
{
    public enum AxCoordinateSpace
    {
        local,
        render,
    }
}
