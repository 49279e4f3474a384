// Stand-in for the desktop application's move action kinds (not in this repository).
namespace Quaratia.DocumentModel.Interaction
{
    public enum MoveBehavior
    {
        To,
        By,
        MoveOnLockWithBehavior,
    }
}
