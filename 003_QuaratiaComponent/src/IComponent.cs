using System;
using Quaratia.Platform.Component;
using Quaratia.Platform.Component.Commands;

namespace Quaratia.Component
{
    /// <summary>
    /// A part of a client; it sends edits through the client and takes part in undo.
    /// </summary>
    public interface IComponent
    {
        /// <summary>
        /// Gets or sets the client to which this component belongs
        /// </summary>
        IClient Client { get; set; }

        /// <summary>
        /// Gets the resources for the component
        /// </summary>
        ComponentResources Resources { get; }

        /// <summary>
        /// Key under which this component's undo points are grouped.
        /// </summary>
        Guid UndoKey { get; }
        bool CanUndo { get; }
        bool CanRedo { get; }
    }
}
