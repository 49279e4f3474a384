/*
 * Static NHibernate queries over the links between shortcut keys and prototypes, each run on a
 * session the caller supplies. Most lookups filter by shortcut key or by prototype, sort newest
 * first by CreatedOn, and can hide soft-deleted rows whose DeletedOn is set. QueryAllCompleted
 * builds one shared query for mappings whose prototype has finished generating, has failed, or has
 * passed the generation timeout. GetLastComplete takes the top row of that query.
 * GetLastCompleteExcludingTargetPrototype loads all of its rows and drops the first one if it
 * points at the key's target prototype.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Linq;
using System.Linq.Expressions;
using NHibernate.Criterion;
using ValdeRo.Config;
using ValdeRo.Utility;

namespace ValdeRo.Model.NH
{
    public class ShortcutMapping : IdObject
    {
        public virtual ShortcutKey ShortcutKey { get; set; }
        public virtual Prototype Prototype { get; set; }
        /// <summary>
        /// Null means the mapping is live; any value soft-deletes it, hiding it from
        /// GetLatestForShortcut and from the lists unless includeDeleted is true.
        /// </summary>
        public virtual DateTime? DeletedOn { get; set; }


        public static ShortcutMapping GetFromGuid(Guid sMappingGuid, ISession session)
        {
            return session.QueryOver<ShortcutMapping>()
                .Where(sMapping => sMapping.Id == sMappingGuid)
                .SingleOrDefault();
        }


        /// <summary>
        /// Take(1) keeps several live rows from breaking the single-result call, so the newest by
        /// CreatedOn wins; null comes back when no live mapping exists.
        /// </summary>
        public static ShortcutMapping GetLatestForShortcut(ShortcutKey shortcutKey, ISession session)
        {
            return session.QueryOver<ShortcutMapping>()
                .Where(sMapping => sMapping.ShortcutKey == shortcutKey && sMapping.DeletedOn == null)
                .OrderBy(sMapping => sMapping.CreatedOn).Desc
                .Take(1).SingleOrDefault();
        }


        private static IQueryOver<ShortcutMapping, Prototype> QueryAllCompleted(ShortcutKey shortcutKey, ISession session)
        {
            // The alias is needed because after JoinQueryOver the lambdas refer to Prototype, so
            // ordering by the mapping's own CreatedOn has to go through it.
            ShortcutMapping sMapAlias = null;
            // When the setting is null, 1800 seconds is used, so a prototype created more than 30
            // minutes ago counts as complete even without either timestamp.
            var genTimeoutSeconds = AxConfig.Current.GenerationTimeoutSeconds ?? 1800;
            var genTimeoutTime = DateTime.UtcNow.AddSeconds(-1 * genTimeoutSeconds);

            return session.QueryOver<ShortcutMapping>(() => sMapAlias)
                .Where(sMapping => sMapping.ShortcutKey == shortcutKey)
                .JoinQueryOver<Prototype>(sMapping => sMapping.Prototype)
                .Where(prototype => prototype.GenerationTimestamp != null
                    || prototype.GenerationFailedTimestamp != null || prototype.CreatedOn < genTimeoutTime)
                .OrderBy(() => sMapAlias.CreatedOn).Desc;
        }


        /// <summary>
        /// Only index 0 is checked, which relies on the list being sorted newest first; an entry
        /// for the target prototype further down stays in the list.
        /// </summary>
        private static void RemoveCurrentPrototype(ShortcutKey shortcutKey, IList<ShortcutMapping> mappings)
        {
            // remove the first item if it is for the current shortcutKey
            if (mappings.Count > 0 && mappings[0].Prototype.Id == shortcutKey.TargetPrototype.Id)
            {
                // This changes the caller's list in place.
                mappings.RemoveAt(0);
            }
        }


        public static ShortcutMapping GetLastComplete(ShortcutKey shortcutKey, ISession session)
        {
            return QueryAllCompleted(shortcutKey, session).Take(1).SingleOrDefault();
        }


        public static ShortcutMapping GetLastCompleteExcludingTargetPrototype(ShortcutKey shortcutKey, ISession session)
        {
            // The whole result is loaded so that the first entry can be dropped and the next one
            // used.
            var mappings = QueryAllCompleted(shortcutKey, session).List();
            RemoveCurrentPrototype(shortcutKey, mappings);

            if (mappings.Count == 0)
            {
                return null;
            }

            return mappings[0];
        }


        public static ShortcutMapping GetForShortcutAndPrototype(ShortcutKey shortcutKey, Prototype prototype, ISession session)
        {
            // The call expects at most one mapping for each key and prototype pair; deleted rows
            // are not filtered out here.
            return session.QueryOver<ShortcutMapping>()
                .Where(sMapping => sMapping.ShortcutKey == shortcutKey && sMapping.Prototype == prototype)
                .SingleOrDefault();
        }


        public static IList<ShortcutMapping> GetAllForShortcut(ShortcutKey shortcutKey, ISession session, bool includeDeleted)
        {
            var query = session.QueryOver<ShortcutMapping>()
                .Where(sMapping => sMapping.ShortcutKey == shortcutKey);

            if (!includeDeleted)
            {
                // QueryOver's Where adds to the same builder, so the return value can be ignored.
                query.Where(sMapping => sMapping.DeletedOn == null);
            }

            return query
                .OrderBy(sMapping => sMapping.CreatedOn).Desc
                .List();
        }


        public static IList<ShortcutMapping> GetAllForPrototype(Prototype prototype, ISession session, bool includeDeleted)
        {
            var query = session.QueryOver<ShortcutMapping>()
                .Where(sMapping => sMapping.Prototype == prototype);

            if (!includeDeleted)
            {
                query.Where(sMapping => sMapping.DeletedOn == null);
            }

            return query
                .OrderBy(sMapping => sMapping.CreatedOn).Desc
                .List();
        }
    }
}
