// Stand-in for the desktop application's document file storage (not in this repository): besides
// the object model's saved form, the file keeps raw package streams by package, sub-package and
// entry name (a package's content is its gzip-compressed persistence context under "package"),
// which file-wide search reads and rewrites.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Quaratia.Platform.ObjectPersistanceContext;

namespace Quaratia.DocumentModel.Saving
{
    public partial class DocumentFile
    {
        private int _TrappedLoadingErrors;

        public PackageStorage Storage { get; } = new PackageStorage();

        /// <summary>
        /// While the returned object is not disposed, a stored package that cannot be read loads as
        /// null instead of throwing.
        /// </summary>
        public IDisposable TrapPackageLoadingErrors(bool trap)
        {
            return new LoadingErrorTrap(this, trap);
        }

        /// <summary>
        /// The stored context of one package or sub-package, or null if none is stored.
        /// </summary>
        public PackagePersistenceContext LoadSinglePackageContext(Guid packageId, Guid subPackageId)
        {
            var data = Storage.Read(packageId, subPackageId, "package");
            if (data == null)
            {
                return null;
            }

            try
            {
                using (var stream = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
                {
                    return PackagePersistenceContext.Read(stream);
                }
            }
            catch (Exception) when (_TrappedLoadingErrors > 0)
            {
                return null;
            }
        }

        public void SavePackagePersistenceContext(PackagePersistenceContext context, Stream stream)
        {
            context.Write(stream);
        }

        private class LoadingErrorTrap : IDisposable
        {
            private DocumentFile _File;

            public LoadingErrorTrap(DocumentFile file, bool trap)
            {
                if (trap)
                {
                    _File = file;
                    _File._TrappedLoadingErrors++;
                }
            }

            public void Dispose()
            {
                if (_File != null)
                {
                    _File._TrappedLoadingErrors--;
                    _File = null;
                }
            }
        }
    }

    public partial class PackageStorage
    {
        private readonly Dictionary<(Guid, Guid, string), byte[]> _Entries = new Dictionary<(Guid, Guid, string), byte[]>();

        /// <summary>
        /// The sub-packages stored for the package, in the order they were first written.
        /// </summary>
        public IEnumerable<Guid> GetSubPackageIds(Guid packageId)
        {
            var ids = new List<Guid>();
            foreach (var key in _Entries.Keys)
            {
                if (key.Item1 == packageId && key.Item2 != Guid.Empty && !ids.Contains(key.Item2))
                {
                    ids.Add(key.Item2);
                }
            }
            return ids;
        }

        /// <summary>
        /// A stream that replaces the entry with what is written to it once it is disposed.
        /// </summary>
        public Stream Create(Guid packageId, Guid subPackageId, string name)
        {
            return new EntryStream(this, (packageId, subPackageId, name));
        }

        internal byte[] Read(Guid packageId, Guid subPackageId, string name)
        {
            byte[] data;
            return _Entries.TryGetValue((packageId, subPackageId, name), out data) ? data : null;
        }

        private class EntryStream : MemoryStream
        {
            private readonly PackageStorage _Storage;
            private readonly (Guid, Guid, string) _Key;

            public EntryStream(PackageStorage storage, (Guid, Guid, string) key)
            {
                _Storage = storage;
                _Key = key;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    _Storage._Entries[_Key] = ToArray();
                }
                base.Dispose(disposing);
            }
        }
    }
}
