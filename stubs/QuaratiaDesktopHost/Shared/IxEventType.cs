// Stand-in for the desktop application's interaction event types (not in this repository).
namespace Quaratia.Constants
{
    public enum IxEventType
    {
        None,
        OnClick,
        OnMouseOver,
        OnMouseOut,
        OnLoad,
        OnPageLoad,
        OnPageLoadViewBased,
        OnKeyUp,
        OnPanelStateChange,
        OnShow,
        OnHide,
        OnMove,
        OnFocus,
        IxCustomEvent,
    }
}
