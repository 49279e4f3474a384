// Stand-in for the desktop application's documents and packages (not in this repository): the
// blank document, page and package-cache members that the harness commands of 023 (Program.cs)
// call.
using System;
using System.Collections.Generic;
using System.Linq;
using Quaratia.DocumentModel.Saving;
using Quaratia.Platform.ObjectPersistanceContext;

namespace Quaratia.DocumentModel
{
    public partial class DesignDocument
    {
        /// <summary>Gives the file a new document of the kind, holding one empty page named "Home".</summary>
        public static void CreateBlankDesignDocument(DocumentFile file, DesignDocumentType type)
        {
            var document = new DesignDocument { File = file };
            file.SetDocument(document);
            file.SavePackage(new Page(document) { Name = "Home" });
        }

        public IEnumerable<PackageInfo> GetAllPackageInfos() => PackageInfos.ToList();
    }

    public partial class Page
    {
        public Page(DesignDocument document, PackageCache cache) : this(document)
        {
        }
    }

    public partial class DiagramObjectCollection
    {
        public void AddRange(IEnumerable<DiagramObject> diagramObjects)
        {
            foreach (var diagramObject in diagramObjects)
                Add(diagramObject);
        }
    }
}

namespace Quaratia.Platform.ObjectPersistanceContext
{
    public partial class PackageObject
    {
        /// <summary>Makes this object that package of its document, taking the package's name.</summary>
        public void SetPackageId(Guid packageId)
        {
            PackageId = packageId;
            Name = Name ?? ParentDocument?.GetPackageInfo(packageId)?.PackageName;
        }
    }
}

namespace Quaratia.DocumentModel.Saving
{
    /// <summary>Keeps up to Capacity loaded packages; the stand-in's file keeps them all anyway.</summary>
    public partial class PackageCache
    {
        public PackageCache(int capacity)
        {
            Capacity = capacity;
        }

        public int Capacity { get; }
    }

    public partial class DocumentFile
    {
        internal void SetDocument(DesignDocument document)
        {
            Document = document;
        }

        /// <summary>The stand-in reads and writes files whole and holds no lock on them.</summary>
        public void ReleaseFileLock()
        {
        }

        public PackageObject LoadPackage(Guid packageId, string packageTypeName) => LoadPackage(packageId, false, null, Guid.Empty, null);
    }
}
