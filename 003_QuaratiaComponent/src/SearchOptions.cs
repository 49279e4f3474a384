using System;
using System.Collections.Generic;
using Quaratia.DocumentModel;

namespace Quaratia.Component
{
    /// <summary>
    /// What to look for and where: the open diagram for step-by-step search, the stored packages
    /// for file-wide search and replace-all.
    /// </summary>
    public class SearchOptions
    {
        public SearchOptions()
        {
            SearchPackageIds = new List<Guid>();
            SpecificPanels = new Dictionary<Guid, ICollection<Guid>>();
        }

        public string SearchText { get; set; }

        public bool MatchCase { get; set; }

        /// <summary>
        /// The diagram that step-by-step search and AllMatches walk.
        /// </summary>
        public Diagram StartingSearchDiagram { get; set; }

        /// <summary>
        /// The selection to start from; null or empty starts at the top of the diagram.
        /// </summary>
        public IEnumerable<DiagramObject> StartingSearchSelection { get; set; }

        public bool IncludePageNotes { get; set; }

        /// <summary>
        /// Also searches annotations and labels.
        /// </summary>
        public bool IncludeAnnotations { get; set; }

        public bool IncludeDynamicPanels { get; set; }

        /// <summary>
        /// Limits file-wide search to the panel diagrams listed in SpecificPanels for the packages
        /// listed there.
        /// </summary>
        public bool IncludeSpecificPanels { get; set; }

        /// <summary>
        /// The packages that file-wide search and replace-all go through.
        /// </summary>
        public IEnumerable<Guid> SearchPackageIds { get; set; }

        /// <summary>
        /// Package id to the ids of the dynamic panel diagrams to search in it.
        /// </summary>
        public IDictionary<Guid, ICollection<Guid>> SpecificPanels { get; }

        public bool ShouldSearchSpecificPanelsOnPackage(Guid packageId)
        {
            return SpecificPanels.ContainsKey(packageId);
        }

        public bool ShouldSearchPanelDiagramId(Guid packageId, Guid diagramId)
        {
            ICollection<Guid> diagramIds;
            return SpecificPanels.TryGetValue(packageId, out diagramIds) && diagramIds.Contains(diagramId);
        }
    }
}
