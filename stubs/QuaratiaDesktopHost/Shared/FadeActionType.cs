// Stand-in for the desktop application's show/hide action kinds (not in this repository).
namespace Quaratia.DocumentModel.Interaction
{
    public enum FadeActionType
    {
        Show,
        Hide,
        Toggle,
    }
}
