using System;
using Quaratia.DocumentModel.Edit;
using Quaratia.Platform;
using Quaratia.Platform.Controls;
using Quaratia.Platform.Drawing;
using Quaratia.Linq;
using Quaratia.Platform.WindowlessControls;

namespace Quaratia.Component
{
    /// <summary>
    /// Acceptable as a document model event sink (which is a form of command handler)
    /// </summary>
    public interface IDocumentWindow : IPlatformObject, IWindow, IDisposable
    {
        /// <summary>
        /// Looks in the active host for a control that matches the condition.
        /// </summary>
        object GetControlFromActiveHost(AxPredicate<object> condition);
        IClient Client { get; set; }
        IMenuDecorator MenuDecorator { get; }
        /// <summary>
        /// Settable, so the client can mark its window closed.
        /// </summary>
        bool IsClosed { get; set; }
    }
}
