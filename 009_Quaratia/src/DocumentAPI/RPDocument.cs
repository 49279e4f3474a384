/*
 * Wraps a document file as the root package of the public API. It opens or adopts a file, saves
 * it, and reads annotation property names. It also exposes the sitemap and master map and loads
 * pages or masters by handle. The DocumentFile is held for the object's lifetime, and every lookup
 * goes through its document. Whether disposing this object also disposes the wrapped document
 * depends on how it was created: the filename loader owns it, and the DocumentFile overload does
 * not.
 */
using System.Collections.Generic;
using Quaratia.Linq;
using Quaratia.Document;
using Quaratia.DocumentModel;
using Quaratia.Platform;
using Quaratia.Platform.ObjectPersistanceContext;
using Quaratia.Platform.ObjectPersistanceContext.Annotations;

using Quaratia.DocumentModel.Saving;
using Quaratia.IO;


namespace Quaratia.DocumentAPI
{
	public class RPDocument : RPPackage
	{
		readonly internal DocumentFile _File;

		RPTreeMap _Sitemap;
		RPTreeMap _Mastermap;

	    private bool _ShouldCleanupWrappedObject = true;

		internal RPDocument(DocumentFile docFile)
			: base(docFile.Document, null) {
			_File = docFile;
		}

		#region Accessors

		/// <summary>
		/// Opens read-only with file locking disabled; on failure the loader's message becomes the
		/// text of a plain Exception.
		/// </summary>
		public static RPDocument Load(string filename) {
			var doc = new DocumentFile { FileLockingEnabled = false };
			string msg;
			if (doc.Load(filename, out msg, true, AccessMode.ReadOnly)) return new RPDocument(doc);
			throw new System.Exception(msg);
		}

	    public static RPDocument Load(DocumentFile docFile) {
	        // The caller keeps ownership of docFile, so disposing this wrapper leaves the wrapped
	        // document alone.
	        return new RPDocument(docFile) { _ShouldCleanupWrappedObject = false };
	    }

		public static void Save(RPDocument rpDocument, string filename) {
			rpDocument._File.SaveTo(filename, false);
		}

	    protected override bool ShouldCleanupWrappedObject {
	        get { return _ShouldCleanupWrappedObject; }
	    }

	    public IEnumerable<string> WidgetAnnotationPropertyNames {
			get { return GetObjectTypedAs<DesignDocument>().DiagramObjectAnnotationFieldSet.PropertyKey.PropertyNames.Select(name => name.Name); }
		}

		public IEnumerable<string> DiagramPackageAnnotationPropertyNames {
			get { return GetObjectTypedAs<DesignDocument>().PageFragmentAnnotationFieldSet.PropertyKey.PropertyNames.Select(name => name.Name); }
		}
		#endregion

		#region Maps

		public RPTreeMap Sitemap {
			get { return _Sitemap ?? (_Sitemap = new RPTreeMap(_File.Document.Sitemap)); }
		}

		public RPTreeMap Mastermap {
			get { return _Mastermap ?? (_Mastermap = new RPTreeMap(_File.Document.MasterMap)); }
		}
		#endregion


		public RPPackageInfo GetPackageInfo(RPPackageHandle pkgId) {
			var pkgInfo = _File.Document.GetPackageInfo(pkgId.Value);
			// A master's info comes back as the RPMasterPackageInfo subtype so callers can test
			// for it; an unknown id gives null.
			return pkgInfo != null
				? ( (pkgInfo is MasterPackageInfo)
						? new RPMasterPackageInfo((MasterPackageInfo) pkgInfo)
						: new RPPackageInfo(pkgInfo) )
				: null;
		}


		#region Page & Master Retrieval

		/// <summary>
		/// Tries a page first, then a master, each with its own load call using the same arguments;
		/// null when the result is neither type.
		/// </summary>
		public RPPackage LoadPackage(RPPackageHandle pkgId) {
			//try loading a page first
			var page = _File.LoadPackage(pkgId.Value, false, null, System.Guid.Empty, null) as Page;
			if (page != null)
				return new RPPage(page, this);
			//try loading a master
			var master = _File.LoadPackage(pkgId.Value, false, null, System.Guid.Empty, null) as Master;
			if (master != null)
				return new RPMaster(master, this);

			return null;
		}

		public IEnumerable<string> PageNamesContainingMaster(RPPackageHandle pkgId) {
			var keyValues = _File.Document.PageNameToIdContainingMaster(pkgId.Value);
			// Only the names are returned; the ids in the map are dropped.
			return keyValues.Keys;
		}

		public IEnumerable<string> MasterNamesContainingMaster(RPPackageHandle pkgId) {
			var keyValues = _File.Document.MasterNameToIdContainingMaster(pkgId.Value);
			return keyValues.Keys;
		}
		#endregion
	}
}
