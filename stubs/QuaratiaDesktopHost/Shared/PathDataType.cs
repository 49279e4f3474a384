// Stand-in for the desktop application's PathDataType values (not in this repository); the values are the ones the code names.
namespace Quaratia.Model.Geometry
{
    public enum PathDataType
    {
        Line,
        Bezier,
        PolyBezier,
        TrueArc,
        Arc,
        Ellipse,
        Close,
    }
}
