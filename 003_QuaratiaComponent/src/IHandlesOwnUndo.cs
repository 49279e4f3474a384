namespace Quaratia.Component
{
    /// <summary>
    /// This helper helps textbox-like and input-style components supporting their own undo/redo. If an input style component hasn't set the "handlesOwnUndo=true" attributed, we will set it here.
    /// </summary>
    public interface IHandlesOwnUndo
    {
        /// <summary>
        /// When this flag is true, we will ignore the ctrl+z/ctrl+y from upper level. (e.g. app level)
        /// </summary>
        bool AllowUndoRedo { get; set; }

        /// <summary>
        /// Can indicate if there's some undo allowed in this textbox.
        /// </summary>
        bool CanUndo { get; }

        /// <summary>
        /// Can indicate if there's some redo allowed in this textbox.
        /// </summary>
        bool CanRedo { get; }

        /// <summary>
        /// Do the actual undo for this control
        /// </summary>
        void Undo();

        /// <summary>
        /// Do the actual redo for this control
        /// </summary>
        void Redo();
    }
}
