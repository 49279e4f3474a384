// Stand-in for the desktop application's document model packages (not in this repository): the
// design document with its package list and site/master maps, pages and masters with their
// diagrams, and the package information the maps point to.
using System;
using System.Collections.Generic;
using System.Linq;
using Quaratia.Constants;
using Quaratia.DocumentModel.Objects;
using Quaratia.DocumentModel.Saving;
using Quaratia.Platform.ObjectPersistanceContext;
using Quaratia.Platform.ObjectPersistanceContext.Annotations;

namespace Quaratia.DocumentModel
{
    public partial class DesignDocument : PersistableDocument
    {
        public DesignDocument()
        {
            ParentDocument = this;
        }

        internal DocumentFile File { get; set; }

        public TreeMap Sitemap { get; } = new TreeMap();

        public TreeMap MasterMap { get; } = new TreeMap();

        public AnnotationFieldSet DiagramObjectAnnotationFieldSet { get; } = new AnnotationFieldSet();

        public AnnotationFieldSet PageFragmentAnnotationFieldSet { get; } = new AnnotationFieldSet();

        public AdaptiveViewSet AdaptiveViewSet { get; } = new AdaptiveViewSet();

        public DiagramUnits MeasurementUnits { get; set; } = DiagramUnits.Pixels;

        public BoxModel BoxModel { get; set; } = new BoxModel();

        public Dictionary<string, Guid> PageNameToIdContainingMaster(Guid masterId) => NamesContainingMaster(masterId, "Quaratia:Page");

        public Dictionary<string, Guid> MasterNameToIdContainingMaster(Guid masterId) => NamesContainingMaster(masterId, "Quaratia:Master");

        private Dictionary<string, Guid> NamesContainingMaster(Guid masterId, string typeName)
        {
            var result = new Dictionary<string, Guid>();
            foreach (var info in PackageInfos.Where(i => i.PackageTypeName == typeName))
                if (info.GetLoadedPackageIds(false, false).Contains(masterId))
                    result[info.PackageName] = info.PackageId;
            return result;
        }
    }

    public partial class PackageInfo : PersistableObject
    {
        public Guid PackageId { get; set; }

        public string PackageName { get; set; }

        public string PackageTypeName { get; set; }

        public DesignDocument ParentDocument { get; set; }

        /// <summary>
        /// Ids of the masters the package places, read from its saved content; with recursive, also
        /// those placed inside them.
        /// </summary>
        public IEnumerable<Guid> GetLoadedPackageIds(bool recursive, bool includeSelf)
        {
            var found = new List<Guid>();
            if (includeSelf)
                found.Add(PackageId);
            CollectMasters(PackageId, recursive, found);
            return found;
        }

        private void CollectMasters(Guid packageId, bool recursive, List<Guid> found)
        {
            var pf = ParentDocument?.File?.LoadPackage(packageId, true, null, Guid.Empty, null) as PageFragment;
            if (pf == null)
                return;
            foreach (var rdo in pf.Diagram.ObjectsOfType<ReferenceDiagramObject>(false, true, true))
            {
                if (found.Contains(rdo.ReferredMasterId))
                    continue;
                found.Add(rdo.ReferredMasterId);
                if (recursive)
                    CollectMasters(rdo.ReferredMasterId, true, found);
            }
        }
    }

    public partial class MasterPackageInfo : PackageInfo
    {
        public MasterMode Mode { get; set; }

        public bool HasCircularChain() => GetLoadedPackageIds(true, false).Contains(PackageId);
    }

    public partial class MasterTreeFolder
    {
        public string Name { get; set; }
    }

    public partial class AdaptiveViewSet
    {
        public AdaptiveView DefaultAdaptiveView { get; } = new AdaptiveView { Default = true, Name = "Base" };

        public List<AdaptiveView> AdaptiveViews { get; } = new List<AdaptiveView>();
    }

    public partial class UpdateInfo
    {
        public static UpdateInfo Normal(AdaptiveView view, bool updateSize, bool updateText, bool updateStyle, bool updateChildren)
        {
            return new UpdateInfo();
        }
    }

    public partial class PageStyleChain
    {
    }

    public partial class PageFragment : PackageObject
    {
        private IxTreeMap _IxMap;

        public PageFragment(DesignDocument document)
        {
            ParentDocument = document;
            Diagram = new Diagram(this);
        }

        public Diagram Diagram { get; }

        public Annotation Annotation { get; } = new Annotation();

        public PageStyleChain Chain { get; } = new PageStyleChain();

        public IxTreeMap IxMap => _IxMap ?? (_IxMap = new IxTreeMap(this));

        public bool HasInteractions() => _IxMap != null && _IxMap.GetEvents().Any();

        public bool HasOnPageLoadCases()
        {
            var e = HasInteractions() ? _IxMap.GetEvent(IxEventType.OnPageLoad) : null;
            return e != null && _IxMap.GetCases(e).Any();
        }

        public AdaptiveViewSet AdaptiveViewSet => ParentDocument.AdaptiveViewSet;

        public IEnumerable<AdaptiveView> AdaptiveViewsWithDefault() => new[] { AdaptiveViewSet.DefaultAdaptiveView }.Concat(AdaptiveViewSet.AdaptiveViews);

        public bool IsViewAffectedFromParent(AdaptiveView view) => view != null && !view.Default;

        public void Update(UpdateInfo info)
        {
        }

        public IEnumerable<PackageObject> GetSubPackages(bool includeSelf) => includeSelf ? new PackageObject[] { this } : new PackageObject[0];

        public void DisposeDependentPackages() { }
    }

    public partial class Page : PageFragment
    {
        public Page(DesignDocument document) : base(document) { }
    }

    public partial class Master : PageFragment
    {
        public Master(DesignDocument document) : base(document) { }
    }
}

// PackageObject and PersistableDocument are named under this namespace by the parts (e.g. 003's
// ComponentBase).
namespace Quaratia.Platform.ObjectPersistanceContext
{
    using Quaratia.DocumentModel;

    public partial class PackageObject : PersistableObject, IDisposable
    {
        public Guid PackageId { get; set; } = Guid.NewGuid();

        public string Name { get; set; }

        public DesignDocument ParentDocument { get; set; }

        public bool IsDisposed { get; private set; }

        public virtual void Dispose()
        {
            IsDisposed = true;
        }
    }

    public partial class PersistableDocument : PackageObject
    {
        internal readonly List<PackageInfo> PackageInfos = new List<PackageInfo>();

        public PackageInfo GetPackageInfo(Guid packageId) => PackageInfos.FirstOrDefault(i => i.PackageId == packageId);
    }
}
