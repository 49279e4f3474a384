using System;
using System.Collections.Generic;
using System.Linq;
using Quaratia.Document;
using Quaratia.DocumentAPI.Widgets;

namespace Quaratia.DocumentAPI.Utils
{
    public static class RPWidgetFunctions
    {
        /// <summary>
        /// Contained widgets always follow their container; panel states and repeater content only
        /// when onlyDeleteContainedWidgets is false. With addMasters, a master's content follows its
        /// first instance whose master is not yet in alreadyGeneratedMasters.
        /// </summary>
        public static IEnumerable<RPWidget> FlattenWidgets(this IEnumerable<RPWidget> widgets, Boolean onlyDeleteContainedWidgets, Boolean addMasters, Linq.Collections.AxSet<RPPackageHandle> alreadyGeneratedMasters)
        {
            return FlattenWidgets(widgets, true, !onlyDeleteContainedWidgets, !onlyDeleteContainedWidgets, addMasters, true, alreadyGeneratedMasters);
        }

        /// <summary>
        /// Pre-order: each widget is yielded before its children, panel states, repeater content
        /// and master content, in that order.
        /// </summary>
        public static IEnumerable<RPWidget> FlattenWidgets(IEnumerable<RPWidget> widgets, Boolean includeChildren,
            Boolean includePanels, Boolean includeRepeaters, Boolean includeRDOs, Boolean firstUseOnly, Linq.Collections.AxSet<RPPackageHandle> excludedMasters)
        {
            foreach (var widget in widgets)
            {
                yield return widget;
                if (includeChildren && widget.HasChildren)
                {
                    foreach (var child in FlattenWidgets(widget.Widgets, includeChildren, includePanels, includeRepeaters, includeRDOs, firstUseOnly, excludedMasters))
                        yield return child;
                }

                if (includePanels && widget is RPDynamicPanel)
                {
                    foreach (var state in (widget as RPDynamicPanel).PanelStates)
                    {
                        foreach (var child in FlattenWidgets(state.Widgets, includeChildren, includePanels, includeRepeaters, includeRDOs, firstUseOnly, excludedMasters))
                            yield return child;
                    }
                }

                if (includeRepeaters && widget is RPRepeater)
                {
                    RPDiagram diagram = (widget as RPRepeater).BaseDiagram;
                    foreach (var child in FlattenWidgets(diagram.Widgets, includeChildren, includePanels, includeRepeaters, includeRDOs, firstUseOnly, excludedMasters))
                        yield return child;
                }

                if (includeRDOs && widget is RPMasterInstance)
                {
                    RPMaster master = (widget as RPMasterInstance).Master;

                    // With firstUseOnly, the content of each master is emitted only at its first
                    // instance; excludedMasters is shared across the whole walk and is changed by
                    // it. A missing or broken master (null) has no content to add.
                    if (master != null && (!firstUseOnly || !excludedMasters.Contains(master.PackageHandle)))
                    {
                        foreach (var child in FlattenWidgets(master.Diagram.Widgets, includeChildren, includePanels, includeRepeaters, includeRDOs, firstUseOnly, excludedMasters))
                            yield return child;
                    
                        // Added after recursing, so an instance of the same master nested inside
                        // it is still expanded once more.
                        excludedMasters.Add(master.PackageHandle);
                    }
                }

            }

        }
    }
}
