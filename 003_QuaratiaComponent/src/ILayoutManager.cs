/*
 * Contract for showing, closing and resetting toolbox layout, with a command key event.
 */
using System;
using Quaratia.Platform;

namespace Quaratia.Component
{
    public interface ILayoutManager
    {
        /// <summary>
        /// Write-only: the client can be assigned but not read back.
        /// </summary>
        IClient Client { set; }

        event EventHandler<AxKeyEventArgs> CommandKeyPressed;

        ToolBoxLayoutState GetToolBoxLayoutState(IToolBox tb);

        void ShowToolbox(IToolBox b, bool expand = false);
        void CloseToolBox(IToolBox b);

        void ResetLayoutToDefaults();
        void ShowToolbox(string toolBoxKey);
    }
}
