/*
 * Looks up and copies the records that link a shortcut's pages to a shortcut plugin mapping, each
 * flagged as included or excluded. Every query runs through an NHibernate ISession, and the
 * shortcut-scoped queries join to the page record (PrototypePackageInfo) to filter on its
 * ShortcutKey and PrototypeId. CloneShortcutToOther needs the original-to-clone page dictionary
 * returned by the PrototypePackageInfo clone methods, so those methods run first in the same
 * session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;

namespace ValdeRo.Model.NH;

public class PluginPageMapping : IdObject
{
    /// <summary>
    /// The Included and Excluded queries below split on this flag.
    /// </summary>
    public virtual bool Exclude { get; set; }

    public virtual PrototypePackageInfo ProtoPackageInfo { get; set; }

    public virtual ShortcutPluginMapping ShortcutPluginMapping { get; set; }

    /// <summary>
    /// Both overloads match on the page record's Id; this one takes the entity, the next one takes
    /// only its Guid.
    /// </summary>
    public static IList<PluginPageMapping> GetFromProtoPkgInfo(PrototypePackageInfo protoPkgInfo, ISession session) =>
        session.QueryOver<PluginPageMapping>().Where(ppm => ppm.ProtoPackageInfo.Id == protoPkgInfo.Id).List();
    public static IList<PluginPageMapping> GetFromProtoPkgInfo(Guid protoPkgInfoId, ISession session) =>
        session.QueryOver<PluginPageMapping>().Where(ppm => ppm.ProtoPackageInfo.Id == protoPkgInfoId).List();

    /// <summary>
    /// Keeps only pages of the shortcut's current TargetPrototype, which must be non-null.
    /// GetAllForShortcut returns mappings for pages of every prototype under the shortcut.
    /// </summary>
    public static IList<PluginPageMapping> GetForAllCurrPagesInShortcut(ShortcutKey shortcutKey, ISession session) =>
        session.QueryOver<PluginPageMapping>().JoinQueryOver(ppm => ppm.ProtoPackageInfo).Where(ppi => ppi.ShortcutKey == shortcutKey && ppi.PrototypeId == shortcutKey.TargetPrototype.Id).List();
    public static IList<PluginPageMapping> GetAllForShortcut(ShortcutKey shortcutKey, ISession session) =>
        session.QueryOver<PluginPageMapping>().JoinQueryOver(ppm => ppm.ProtoPackageInfo).Where(ppi => ppi.ShortcutKey == shortcutKey).List();

    /// <summary>
    /// When includeOtherShortcutPages is true, no join is made, so mappings whose page belongs to
    /// another shortcut are returned too. The default, false, keeps only pages whose ShortcutKey Id
    /// equals spMapping.ShortcutKey.Id.
    /// </summary>
    public static IList<PluginPageMapping> GetIncludedPagesForShortcutPluginMapping(ShortcutPluginMapping spMapping, ISession session, bool includeOtherShortcutPages = false)
    {
        if (includeOtherShortcutPages == true)
        {
            return session.QueryOver<PluginPageMapping>()
                .Where(pluginMapping => pluginMapping.Exclude == false
                && pluginMapping.ShortcutPluginMapping == spMapping)
                .List();
        }
        else
        {
            return session.QueryOver<PluginPageMapping>()
                .Where(pluginMapping => pluginMapping.Exclude == false
                && pluginMapping.ShortcutPluginMapping == spMapping)
                .JoinQueryOver(ppm => ppm.ProtoPackageInfo)
                .Where(ppi => ppi.ShortcutKey.Id == spMapping.ShortcutKey.Id)
                .List();
        }
    }

    /// <summary>
    /// Same as the included query, but with Exclude == true; the flag has the same effect.
    /// </summary>
    public static IList<PluginPageMapping> GetExcludedPagesForShortcutPluginMapping(ShortcutPluginMapping spMapping, ISession session, bool includeOtherShortcutPages = false)
    {
        if (includeOtherShortcutPages == true)
        {
            return session.QueryOver<PluginPageMapping>()
                .Where(pluginMapping => pluginMapping.Exclude == true
                && pluginMapping.ShortcutPluginMapping == spMapping)
                .List();
        }
        else {
            return session.QueryOver<PluginPageMapping>()
                .Where(pluginMapping => pluginMapping.Exclude == true
                && pluginMapping.ShortcutPluginMapping == spMapping)
                .JoinQueryOver(ppm => ppm.ProtoPackageInfo)
                .Where(ppi => ppi.ShortcutKey.Id == spMapping.ShortcutKey.Id)
                .List();
        }
    }

    public static void CloneShortcutToOther(ShortcutKey shortcutToClone, Dictionary<PrototypePackageInfo, PrototypePackageInfo> ppiMappings, Dictionary<ShortcutPluginMapping, ShortcutPluginMapping> spmMappings, ISession session)
    {
        // Loads mappings for pages of every prototype under shortcutToClone. Pages missing from
        // ppiMappings are skipped below, so only cloned pages get new mappings.
        var mappingsToClone = session.QueryOver<PluginPageMapping>().JoinQueryOver(ppm => ppm.ProtoPackageInfo).Where(ppi => ppi.ShortcutKey == shortcutToClone).List();
        foreach (var mapping in mappingsToClone)
        {
            if (ppiMappings.ContainsKey(mapping.ProtoPackageInfo))
            {
                var newMapping = new PluginPageMapping
                {
                    Exclude = mapping.Exclude,
                    ProtoPackageInfo = ppiMappings[mapping.ProtoPackageInfo],
                    ShortcutPluginMapping = spmMappings.ContainsKey(mapping.ShortcutPluginMapping) ? spmMappings[mapping.ShortcutPluginMapping] : mapping.ShortcutPluginMapping
                };
                // Save registers the new entity with the session; nothing is committed here.
                session.Save(newMapping);
            }
        }
    }
}
