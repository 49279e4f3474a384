// Stand-in for the desktop application's AlignType values (not in this repository); the values are the ones the code names.
namespace Quaratia.Platform.RichTextServices
{
    public enum AlignType
    {
        Left,
        Center,
        Right,
        Justify,
    }
}
