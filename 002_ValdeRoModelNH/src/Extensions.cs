/*
 * Loads soft-deletable entities by id, one at a time or in batches. Each id is first looked up
 * with session.Get, and the methods fall back to a QueryOver query only for ids where Get returned
 * null. When includeDeleted is false, entities whose DeletedOn is set are dropped on both paths.
 */
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Criterion.Lambda;
using NHibernate.Linq;

namespace ValdeRo.Model.NH
{
    public static class Extensions
    {

        public static T? GetByIdFast<T>(this ISession session, Guid id, bool includeDeleted) where T : IdObject, ISoftDelete
        {
            var res = session.Get<T>(id);
            if (res != null)
            {
                // res is returned when includeDeleted is true or DeletedOn is null; a deleted
                // entity with includeDeleted false yields null, and no query runs.
                if (((!includeDeleted) && (res.DeletedOn != null)) == false)
                    return res;
                else
                    return null;
            }

            var res2 = session.QueryOver<T>().Where(x => x.Id == id);

            if (!includeDeleted)
                res2 = res2.Where(x => x.DeletedOn == null);

            return res2.SingleOrDefault();
        }

        public static IList<T> GetByIdFast<T>(this ISession session, IEnumerable<Guid> ids, bool includeDeleted) where T : IdObject, ISoftDelete
        {
            // Duplicate ids are removed so each id is looked up once; empty input returns an empty
            // array without touching the session.
            var idList = ids.Distinct().ToList();
            if (idList.Count == 0)
                return Array.Empty<T>();

            var cacheMissIds = new List<Guid>();
            var result = new List<T>(idList.Count);

            // The result lists entities found by Get first, in input order, and then the rows
            // returned by the query for the remaining ids.
            foreach (var id in idList)
            {
                var cached = session.Get<T>(id);
                if (cached != null)
                {
                    if ((!includeDeleted) && (cached.DeletedOn != null))
                        continue;

                    result.Add(cached);
                }
                else
                {
                    cacheMissIds.Add(id);
                }
            }

            // Database query for the remaining IDs
            if (cacheMissIds.Count > 0)
            {
                // Every id missed by Get goes into one IN query instead of one query per id.
                var dbQuery = session.QueryOver<T>().WhereRestrictionOn(x => x.Id).IsIn(cacheMissIds.ToArray());

                if (!includeDeleted)
                    dbQuery = dbQuery.Where(x => x.DeletedOn == null);

                // NHibernate puts database results into the session cache (Level 1 Cache)
                var dbResults = dbQuery.List();
                result.AddRange(dbResults);
            }

            return result;
        }
    }



}
