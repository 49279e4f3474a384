// Stand-in for the desktop application's interaction style states (not in this repository).
namespace Quaratia.DocumentModel.Interaction
{
    public enum IxStyleState
    {
        Default,
        MouseOver,
        MouseDown,
        Selected,
        Disabled,
    }
}
