using System.Collections.Generic;
using Quaratia.Document;
using Quaratia.DocumentModel;
using Quaratia.DocumentModel.Objects;

namespace Quaratia.DocumentAPI.Widgets
{
    /// <summary>
    /// Wrapper class for dynamic panels.
    /// </summary>
    public class RPDynamicPanel : RPWidget
    {
        /// <summary>
        /// Null until PanelStates is first read, then built once and cached.
        /// </summary>
        private List<RPPanelDiagram> _PanelStates;

        internal RPDynamicPanel(DynamicPanel dp) : base(dp)
        { }


        /// <summary>
        /// Gets an enumerable collection of RPPanelStates. Each RPPanelState 
        /// holds the panel state and constituent widgets for a single state.
        /// </summary>
        public IEnumerable<RPPanelDiagram> PanelStates
        {
            get
            {
                if (_PanelStates == null)
                {
                    PopulatePanelStates();
                }

                return _PanelStates;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the panel is set to display in the Quaratia RP prototype.
        /// </summary>
        public bool IsVisible => GetObjectTypedAs<DynamicPanel>().PrototypeVisible;

        /// <summary>
        /// Populates the <see cref="PanelStates"/> collection.
        /// </summary>
        private void PopulatePanelStates()
        {
            // Each state is wrapped as its own diagram and given the parent diagram's package, so
            // that it can resolve document-level data. Throws if this panel has no parent diagram.
            var dynamicPanel = GetObjectTypedAs<DynamicPanel>();
            this._PanelStates = new List<RPPanelDiagram>();

            var package = this.ParentDiagram.Package;
            foreach (var pd in dynamicPanel.PanelDiagrams)
            {
                var state = new RPPanelDiagram(pd) { Package = package };
                this._PanelStates.Add(state);
            }
        }
    }
}
