// Stand-in for the desktop application's document kinds (not in this repository): the values the
// parts name.
namespace Quaratia.Platform.ObjectPersistanceContext
{
    public enum DesignDocumentType
    {
        Interactive,
        Page
    }
}
