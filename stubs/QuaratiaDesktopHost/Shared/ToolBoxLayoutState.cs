// Stand-in for the desktop application's tool panel layout state (not in this repository); the
// parts name no values.
namespace Quaratia.Platform
{
    public enum ToolBoxLayoutState
    {
    }
}
