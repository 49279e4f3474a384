// Stand-in for the desktop application's AxCursorType values (not in this repository); the values are the ones the code names.
namespace Quaratia.Platform
{
    public enum AxCursorType
    {
        Default,
        Arrow,
        Cross,
        Custom,
        GrabHand,
        GrabHandClosed,
        Hand,
        IBeam,
        ResizeDown,
        ResizeLeft,
        ResizeRight,
        ResizeUp,
        SizeAll,
        SizeNESW,
        SizeNS,
        SizeNWSE,
        SizeWE,
        Wait,
    }
}
