// Stand-in for the desktop application's text line-height modes (not in this repository).
namespace Quaratia.Platform.RichTextServices
{
    public enum LineHeightOptions
    {
        Exact,
        NoExtraSpace,
        Minimal,
        FirstLineOnly,
        Flow,
        FontHeight,
        PutTextAtCenter,
        Root,
        WysiwygLineSpacing,
    }
}
