// Stand-in for the desktop application's inline frame preview images (not in this repository).
namespace Quaratia.DocumentModel.Objects
{
    public enum FramePreview
    {
        None,
    }
}
