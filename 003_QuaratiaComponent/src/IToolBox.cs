/*
 * A toolbox is also a component, edit target, disposable and active component, named by separate
 * keys for commands, menus and help, and exposing a docking control.
 */
using System;
using Quaratia.Platform;

namespace Quaratia.Component
{
    public interface IToolBox :
        IComponent,
        ISupportsEdit,
        IDisposable,
        IActiveComponent
    {
        event EventHandler CaptionChanged;
        string CommandName { get; }
        string MenuCommandName { get; }
        ToolBoxContext Context { get; }
        int ZOrder { get; }
        object DockingControl { get; }

        string ToolBoxKey { get; }
        string HelpToolBoxKey { get; }
    }
}
