/*
 * Persisted plugin assignments to shortcut keys, with static lookups on a caller's session. The
 * two GetForProtoPkgInfo overloads work out which plugins apply to one package info. They start
 * from the key's mappings flagged InsertInAllPages, remove those that page mappings mark Exclude,
 * add those that page mappings include, and sort by Priority. CloneShortcutToOther copies a key's
 * mappings onto another key and returns each original paired with its copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate.Linq;
using NHibernate.Criterion;
using NHibernate.Transform;
using NHibernate;
using System.Linq.Expressions;

namespace ValdeRo.Model.NH
{
    public class ShortcutPluginMapping : IdObject
    {
        private const int DEFAULT_MAX_RESULTS = 512;

        public virtual ShortcutKey ShortcutKey { get; set; }
        public virtual Plugin Plugin { get; set; }
        public virtual string PluginName { get; set; }
        public virtual int? Priority { get; set; }
        public virtual bool InsertInAllPages { get; set; }


        public static ShortcutPluginMapping GetByGuid(Guid spmId, ISession session)
        {
            // UniqueResult returns null when no row has this id.
            return session.CreateCriteria<ShortcutPluginMapping>()
                .Add(Restrictions.Eq("id", spmId))
                .UniqueResult<ShortcutPluginMapping>();
        }


        public static IList<ShortcutPluginMapping> GetByPlugin(Plugin plugin, ISession session)
        {
            return session.QueryOver<ShortcutPluginMapping>()
                .Where(spm => spm.Plugin == plugin).List();
        }


        public static IList<ShortcutPluginMapping> GetForProtoPkgInfo(PrototypePackageInfo protoPkgInfo, ISession session)
        {
            var all = session.QueryOver<ShortcutPluginMapping>()
                .Where(spm => spm.ShortcutKey.Id == protoPkgInfo.ShortcutKey.Id && spm.InsertInAllPages)
                .List();

            var ppMaps = PluginPageMapping.GetFromProtoPkgInfo(protoPkgInfo, session);
            // Except and Union run in memory on loaded entities, and Union also drops duplicates.
            // For example, with all = {A, B}, excluded = {B} and included = {C}, the result is {A,
            // C} before sorting.
            var exceptResult = ppMaps.Where(ppm => ppm.Exclude).Select(ppm => ppm.ShortcutPluginMapping);
            var unionResult = ppMaps.Where(ppm => !ppm.Exclude).Select(ppm => ppm.ShortcutPluginMapping);

            // A null Priority sorts as 10000, which puts unprioritised plugins after one with
            // priority 5; ties keep their order because OrderBy is stable.
            return all.Except(exceptResult).Union(unionResult).OrderBy(spm => spm.Priority ?? 10000).ToList();
        }


        /// <summary>
        /// This is the same set logic built from raw ids, with the shortcut key id passed
        /// separately instead of read from the package info.
        /// </summary>
        public static IList<ShortcutPluginMapping> GetForProtoPkgInfo(Guid protoPkgInfoId, Guid shortcutKeyId, ISession session)
        {
            var all = session.QueryOver<ShortcutPluginMapping>()
                .Where(spm => spm.ShortcutKey.Id == shortcutKeyId && spm.InsertInAllPages)
                .List();

            var ppMaps = PluginPageMapping.GetFromProtoPkgInfo(protoPkgInfoId, session);
            var exceptResult = ppMaps.Where(ppm => ppm.Exclude).Select(ppm => ppm.ShortcutPluginMapping);
            var unionResult = ppMaps.Where(ppm => !ppm.Exclude).Select(ppm => ppm.ShortcutPluginMapping);

            return all.Except(exceptResult).Union(unionResult).OrderBy(spm => spm.Priority ?? 10000).ToList();
        }


        public static IList<ShortcutPluginMapping> GetForShortcut(ShortcutKey shortcutKey, ISession session)
        {
            return session.QueryOver<ShortcutPluginMapping>()
                .Where(spm => spm.ShortcutKey == shortcutKey).List();
        }


        public static Dictionary<ShortcutPluginMapping, ShortcutPluginMapping> CloneShortcutToOther(
            ShortcutKey shortcutToClone, ShortcutKey newShortcut, ISession session)
        {
            var shortcutPluginMaps = session.QueryOver<ShortcutPluginMapping>()
                .Where(spm => spm.ShortcutKey == shortcutToClone)
                .List();

            var result = new Dictionary<ShortcutPluginMapping, ShortcutPluginMapping>();

            foreach (var shortcutPluginMap in shortcutPluginMaps)
            {
                // Every field except ShortcutKey is copied from the source mapping.
                var newShortcutPluginMap = new ShortcutPluginMapping
                {
                    ShortcutKey = newShortcut,
                    Plugin = shortcutPluginMap.Plugin,
                    PluginName = shortcutPluginMap.PluginName,
                    Priority = shortcutPluginMap.Priority,
                    InsertInAllPages = shortcutPluginMap.InsertInAllPages
                };

                // Save only registers the copy with the caller's session; no transaction is opened
                // or committed here.
                session.Save(newShortcutPluginMap);
                // The old-to-new pairs let callers repoint records that referenced the source
                // mappings.
                result.Add(shortcutPluginMap, newShortcutPluginMap);
            }
            
            return result;
        }
    }
}
