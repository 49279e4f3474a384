// Stand-in for the desktop application's link target kinds (not in this repository).
namespace Quaratia.DocumentModel.Interaction
{
    public enum IxTargetType
    {
        Page,
        WebUrl,
        ReloadPage,
        BackUrl,
        RemoteUrl = WebUrl,
    }
}
