/*
 * Edit-command contract pairing permission flags with cut, copy, paste, select-all, duplicate and
 * delete actions.
 */
namespace Quaratia.Component
{
    public interface ISupportsEdit
    {
        /// <summary>
        /// One flag covers both Cut and Copy.
        /// </summary>
        bool AllowCutCopy { get; }
        bool AllowPaste { get; }
        bool AllowDuplicate { get; }
        bool CanDuplicate { get; }
        bool AllowDelete { get; }
        bool AllowSelectAll { get; }

        void Cut();
        void Copy();
        void Paste();
        void SelectAll();
        void Duplicate();
        void Delete();
    }
}
