/*
 * Wraps a page fragment, such as a page or a master, as a public diagram package and exposes its
 * diagram, notes annotation, package info, interaction and adaptive views. The diagram and
 * annotation wrappers are built on first read and cached, so repeated reads return the same
 * instance. The interaction wrapper is decided once at construction. Adaptive-view calls unwrap
 * the public view back to the model's AdaptiveView before delegating. Save writes sub-packages
 * through the owning document's file.
 */
using System;
using System.Collections.Generic;
using Quaratia.Linq;
using Quaratia.Document;
using Quaratia.DocumentModel;
using Quaratia.Platform;
using Quaratia.Platform.ObjectPersistanceContext;

namespace Quaratia.DocumentAPI
{
    public abstract class RPDiagramPackage : RPPackage
    {
        private RPDiagram _Diagram;
        private RPAnnotation _NotesAnnotation;

        /// <summary>
        /// Interaction is set only when the fragment reports interactions, so it stays null
        /// otherwise and HasInteraction reads false.
        /// </summary>
        internal RPDiagramPackage(PageFragment pf, RPDocument doc)
            : base(pf, doc) {
            if (pf.HasInteractions())
                Interaction = new RPInteraction(pf.IxMap);
        }

        public RPDiagram Diagram {
            // The Package back-reference is set so the cached diagram wrapper points back to this
            // package.
            get { return _Diagram ?? (_Diagram = (new RPDiagram(GetObjectTypedAs<PageFragment>().Diagram) { Package = this })); }
        }

        public RPPackageInfo PackageInfo {
            // Not cached: each read builds a new handle and asks the document again, so it can
            // return null when the document has no info for this package id.
            get { return Document.GetPackageInfo(new RPPackageHandle(GetObjectTypedAs<PageFragment>().PackageId)); }
        }

        public RPAnnotation NotesAnnotation {
            get { return _NotesAnnotation ?? (_NotesAnnotation = new RPAnnotation(GetObjectTypedAs<PageFragment>().Annotation, null, null)); }
        }


        public bool HasInteraction {
            get { return Interaction != null; }
        }

        public RPInteraction Interaction { get; private set; }

        public IEnumerable<RPAdaptiveView> AdaptiveViewsWithDefault() {
            return GetObjectTypedAs<PageFragment>().AdaptiveViewsWithDefault().Select(v => new RPAdaptiveView(v));
        }

        public IEnumerable<Guid> AdaptiveViewIdsWithDefault() {
            // A projection of AdaptiveViewsWithDefault, so the ids come in the same order as those
            // views.
            return AdaptiveViewsWithDefault().Select(view => view.Id);
        }

        public bool IsViewAffectedFromParent(RPAdaptiveView view) {
            return GetObjectTypedAs<PageFragment>().IsViewAffectedFromParent(view.GetObjectTypedAs<AdaptiveView>());
        }

        public RPAdaptiveView AdaptiveViewSetDefault() {
            return new RPAdaptiveView(GetObjectTypedAs<PageFragment>().AdaptiveViewSet.DefaultAdaptiveView);
        }

        public void UpdateForAdaptiveView(RPAdaptiveView view) {
            UpdateInfo info = UpdateInfo.Normal(view.GetObjectTypedAs<AdaptiveView>(), true, false, false, true);
            GetObjectTypedAs<PageFragment>().Update(info);
        }

        public void Save() {
            // Passes true to GetSubPackages and saves each returned package in turn; if one save
            // throws, the packages before it stay saved.
            foreach (PackageObject pkg in ((PageFragment)WrappedObject).GetSubPackages(true))
                Document._File.SavePackage(pkg, null);
        }
    }
}
