// Stand-in for the desktop application's link destinations (not in this repository).
namespace Quaratia.DocumentModel.Interaction
{
    public enum LinkType
    {
        CurrentWindow,
        InnerFrame,
    }
}
