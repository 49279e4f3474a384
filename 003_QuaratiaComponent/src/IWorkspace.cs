using System.Collections.Generic;
using Quaratia.Platform.Controls;
using System.Collections;
using Quaratia.DocumentModel.Edit;

namespace Quaratia.Component
{
    /// <summary>
    /// An editing surface; the client routes menu commands, edits and diagram interface actions
    /// through it.
    /// </summary>
    public interface IWorkspace : IComponent, ISupportsEdit, IControlledEditor, IActiveComponent
    {
        IEnumerable<string> EditorTypeNames { get; }

        bool IsWorkspaceEditable { get; }

        /// <summary>
        /// Applies the edit to the diagram; focus moves to it only when getFocus is true.
        /// </summary>
        void ApplyDiagramEdit(DocumentEdit edit, bool getFocus = false);

        /// <summary>
        /// Apply edit to current object instead of diagram. Currently this is only used for RP 7 edit-all mode.
        /// </summary>
        void ApplyEdit(DocumentEdit edit);
    }
}
