// Stand-in for the desktop application's animation easings (not in this repository).
namespace Quaratia.DocumentModel.Interaction
{
    public enum AnimationEasing
    {
        None,
        Linear,
    }
}
