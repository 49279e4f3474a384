// Stand-in for the desktop application's documents (not in this repository): the kind of document
// that the parts read.
namespace Quaratia.Platform.ObjectPersistanceContext
{
    public partial class PersistableDocument
    {
        public DesignDocumentType DocumentType { get; set; }
    }
}
