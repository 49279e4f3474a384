/*
 * Immutable event data that pairs a toolbox with a layout state; both values are fixed at
 * construction.
 */
using System;
using Quaratia.Platform;

namespace Quaratia.Component
{
    public class ToolBoxLayoutStateEventArgs : EventArgs
    {
        public ToolBoxLayoutStateEventArgs(IToolBox tb, ToolBoxLayoutState state)
        {
            ToolBox = tb;
            State = state;
        }

        public IToolBox ToolBox { get; }
        public ToolBoxLayoutState State { get; }
    }
}
