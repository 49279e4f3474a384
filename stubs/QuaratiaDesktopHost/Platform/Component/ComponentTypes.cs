// Stand-in for the desktop application's component framework (not in this repository): the
// resources, commands and menu types that the component contracts name; no behaviour of their own.
namespace Quaratia.Platform.Component
{
    public partial class ComponentResources
    {
    }
}

namespace Quaratia.Platform.Component.Commands
{
    public partial class CommandVault
    {
    }

    public partial class Controller
    {
    }
}

namespace Quaratia.Platform.Component.Menus
{
    public partial class MenuItem
    {
    }
}

namespace Quaratia.Platform.Component.LinkableSearch
{
    // Only so that the namespace the component contracts import exists.
    internal static class LinkableSearchNamespace
    {
    }
}
