// Stand-in for the desktop application's CombineMode values (not in this repository); the values are the ones the code names.
namespace Quaratia.Platform.Drawing
{
    public enum CombineMode
    {
        Replace,
        Intersect,
        Union,
        Exclude,
        replace = Replace,
        exclude = Exclude,
    }
}
