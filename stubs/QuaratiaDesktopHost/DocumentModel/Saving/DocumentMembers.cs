// Stand-in for the desktop application's document file and packages (not in this repository), the
// members the generator part (011) calls: a team project's folder holds the stand-in's JSON document
// as "document.json"; closing a file lets go of its loaded packages; a package's short id is the start
// of its id.
using System;
using System.Collections.Generic;
using System.IO;

namespace Quaratia.DocumentModel.Saving
{
    public partial class DocumentFile : IDisposable
    {
        public const string DIRECTORY_DOCUMENT_NAME = "document.json";

        public bool LoadFromDir(string directory, out string message)
        {
            return Load(Path.Combine(directory, DIRECTORY_DOCUMENT_NAME), out message);
        }

        public void Close()
        {
            foreach (var package in _Loaded.Values)
                package.Dispose();
            _Loaded.Clear();
        }

        public void Dispose()
        {
            Close();
        }
    }
}

namespace Quaratia.DocumentModel
{
    public partial class DesignDocument
    {
        public Guid DefaultPrototypeConfigPackageId { get; set; }
    }

    public partial class PackageInfo
    {
        public string ShortId => PackageId.ToString("N").Substring(0, 6);

        /// <summary>The packages the package places, all the way down, with itself first when asked.</summary>
        public IEnumerable<Guid> GetRecursiveLoadedPackageIds(bool includeSelf, bool includeNested)
        {
            return GetLoadedPackageIds(includeNested, includeSelf);
        }
    }
}
