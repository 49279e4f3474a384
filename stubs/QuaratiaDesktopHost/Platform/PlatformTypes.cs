// Stand-in for the desktop application's platform layer (not in this repository): event arguments,
// window and tool panel types that the component contracts name; no behaviour of their own.
using System;

namespace Quaratia.Platform
{
    public partial class AxCancelEventArgs : EventArgs
    {
    }

    public partial class AxKeyEventArgs : EventArgs
    {
    }

    public partial class AxClearEditorsEventArgs : EventArgs
    {
    }

    public partial class ToolBoxContext
    {
    }

    public partial class Capabilities
    {
    }

    public partial interface IPlatformObject
    {
    }

    public partial interface IWindow
    {
    }
}

namespace Quaratia.Platform.Controls
{
    public partial interface IControlledEditor
    {
    }

    public partial interface IMenuDecorator
    {
    }
}

namespace Quaratia.Platform.WindowlessControls
{
    public partial class WindowlessControl
    {
    }

    public partial class WindowlessControlHost
    {
    }

    public partial interface IWindowlessHostContainer
    {
    }
}
