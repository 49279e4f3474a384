/*
 * Asks whether the current document may be closed before opening, creating or closing, and resets
 * timers.
 */
using Quaratia.Platform.ObjectPersistanceContext;

namespace Quaratia.Component
{
    public interface IFileSavingManager
    {
        bool CanCloseAndOpenDocument(string filename);
        bool CanCloseAndNewDocument(DesignDocumentType type);
        bool CanCloseDocument();
        void ResetTimers();
    }
}
