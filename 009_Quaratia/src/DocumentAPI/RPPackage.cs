/*
 * Base wrapper for any package object, tied to the RPDocument that created it, exposing its handle
 * and name and releasing the wrapped object when disposed unless a subclass opts out.
 */
using System;
using Quaratia.DocumentModel;
using Quaratia.Document;
using Quaratia.Platform.ObjectPersistanceContext;
// ReSharper disable RedundantThisQualifier

namespace Quaratia.DocumentAPI
{
	public abstract class RPPackage : RPObject, IDisposable
	{
		internal RPPackage(PackageObject pkg, RPDocument doc)
			: base(pkg) {
			// For the document wrapper itself this is null, since RPDocument passes null here.
			Document = doc;	
		}

		internal RPDocument Document { get; private set; }

		public RPPackageHandle PackageHandle {
			get { return new RPPackageHandle(GetObjectTypedAs<PackageObject>().PackageId); }
		}

		public string PackageName {
			get { return GetObjectTypedAs<PackageObject>().Name; }
		}

        protected virtual bool ShouldCleanupWrappedObject { get { return true; } }

		public virtual void Dispose() {
			GC.SuppressFinalize(this);

			var pkgObj = GetObjectTypedAs<PackageObject>();
			// Cleanup runs only when a package is present and the subclass allows it; a page
			// fragment disposes its dependent packages first, then the package itself.
			if (pkgObj != null && this.ShouldCleanupWrappedObject) {
                var pf = (pkgObj as PageFragment);
                if (pf != null) pf.DisposeDependentPackages();
				pkgObj.Dispose();
			}
		}
	}
}
