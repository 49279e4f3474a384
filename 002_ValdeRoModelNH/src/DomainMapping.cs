/*
 * Holds a reversed domain name together with its shortcut key, user, level and verification state,
 * and looks such mappings up through an NHibernate session. Static helpers query by user, id,
 * shortcut key or verification state. Most of them leave out soft-deleted rows, which carry a
 * DeletedOn time, and three of them include those rows when includeDeleted is set. MarkDeleted
 * performs that soft delete in memory, while DeleteDomainMappingsByShortcutKey removes rows from
 * the database outright. GetDomainMappings resolves a reversed domain, in ReverseDomain's format,
 * to the most specific live mapping, including wildcard entries ending in ".*".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Linq;
namespace ValdeRo.Model.NH
{
    public class DomainMapping : IdObject
    {
        public virtual string ReversedDomain { get; set; }
        
        public virtual Guid SubInstanceId { get; set; }

        public virtual ShortcutKey ShortcutKey { get; set; }
        
        public virtual User User { get; set; }
        
        public virtual bool IsValdero { get; set; }
        
        public virtual Level DomainLevel { get; set; }
        
        public virtual bool Verified { get; set; }

        public virtual string DefaultDestination { get; set; }

        public virtual DateTime? ModifiedOn { get; set; }

        public virtual DateTime? DeletedOn { get; set; }
        /// <summary>
        /// Replaces "*" in GetDomainMappings when sorting, so a wildcard sorts after the literal
        /// labels it could cover.
        /// </summary>
        private const string Z_CONST = "zzzzzzzz";

        /// <summary>
        /// Members have explicit numbers, so reordering them does not change their integer values.
        /// </summary>
        public enum Level : int
        {
            Regular = 0,
            LivePackageWithAd = 1,
            LivePackageWithoutAd = 2,
        }

        public static string ReverseDomain(string domain)
        {
            var pieces = domain.Split('.');
            return string.Join(".", pieces.Reverse()).ToLower();
        }

        public static DomainMapping GetMivoLiaomainMappingByUser(User user, ISession session)
        {
            // SingleOrDefault throws if a user has more than one live mapping with IsValdero set.
            return session.QueryOver<DomainMapping>()
                .Where(domainMapping => domainMapping.User == user && domainMapping.IsValdero && domainMapping.DeletedOn == null)
                .SingleOrDefault();
        }
        
        public static DomainMapping GetDomainMappingByGuid(Guid guid, ISession session)
        {
            return session.QueryOver<DomainMapping>()
                .Where(domainMapping => domainMapping.Id == guid)
                .SingleOrDefault();
        }
        
        /// <summary>
        /// A null user, or one without an email, returns an empty list without querying. Otherwise,
        /// only mappings whose IsValdero flag is false are returned.
        /// </summary>
        public static IList<DomainMapping> GetSitesDomainMappingsByUser(User user, ISession session, bool includeDeleted = false)
        {
            if (user == null || string.IsNullOrEmpty(user.Email))
            {
                return new List<DomainMapping>();
            }
            if (includeDeleted)
            {
                return session.QueryOver<DomainMapping>()
                    .Where(domainMapping => domainMapping.User == user && !domainMapping.IsValdero)
                    .List();
            }

            return session.QueryOver<DomainMapping>()
                .Where(domainMapping => domainMapping.User == user && !domainMapping.IsValdero &&
                                        domainMapping.DeletedOn == null)
                .List();
        }

        public virtual void MarkDeleted(ISession session)
        {
            // The guard makes repeated calls harmless: the first deletion time and suffix are
            // kept, and nothing is appended twice.
            if (!DeletedOn.HasValue)
            {
                DeletedOn = DateTime.UtcNow;
                // Appends "-" and the deletion time, formatted by DateTime.ToString under the
                // current culture, so the row no longer holds the bare reversed domain. This
                // method itself writes nothing to the database.
                ReversedDomain = ReversedDomain + "-" + DeletedOn;
            }
        }

        public static IList<DomainMapping> GetDomainMappingsByShortcutKey(ShortcutKey shortcutKey, ISession session,
            bool includeDeleted = false)
        {
            return  GetDomainMappingsByShortcutKeys(new List<ShortcutKey>() {shortcutKey}, session, includeDeleted);
        }

        public static IList<DomainMapping> GetDomainMappingsByShortcutKeys(List<ShortcutKey> shortcutKeys, ISession session,
            bool includeDeleted = false)
        {
            var query = session.QueryOver<DomainMapping>();
            // Without includeDeleted, the DeletedOn filter is added alongside the key restriction,
            // so both apply together.
            if (!includeDeleted)
            {
                query = query.Where(dMapping => dMapping.DeletedOn == null);
            }

            return query.WhereRestrictionOn(dMapping => dMapping.ShortcutKey).IsIn(shortcutKeys).List();
        }

        public static IList<DomainMapping> GetUnverifiedUserDomainMappings(ISession session, bool includeDeleted = false)
        {
            // Only mappings attached to some user whose Verified flag is false are returned;
            // mappings with no user are never included.
            var query = session.QueryOver<DomainMapping>().Where(dm => dm.User != null && !dm.Verified);
            if (!includeDeleted)
            {
                query = query.Where(dm => dm.DeletedOn == null);
            }
            return query.List();
        }
        
        /// <summary>
        /// With given reversed domain it will find the mapping that potentialy covers it:
        /// the domain itself, the domain followed by ".*" or, for deeper domains, its parent followed by ".*".
        /// </summary>
        public static DomainMapping GetDomainMappings(string reversedDomain, ISession session)
        {
            // Lower-casing the input lets mixed-case callers match stored reversed domains.
            // "localhost" is never mapped and returns null without a query.
            var lowerDomain = reversedDomain.ToLower();
            if (lowerDomain == "localhost")
            {
                return null;
            }
            var query = session.QueryOver<DomainMapping>();
            query = query.Where(dm => dm.DeletedOn == null);
            
            var domainPieces = lowerDomain.Split('.');
            if (domainPieces.Length > 2)
            {
                string tryUpperDomainn = string.Join(".", domainPieces, 0, domainPieces.Length - 1) + ".*";
                query = query.Where(NHibernate.Criterion.Restrictions.Or(
                    NHibernate.Criterion.Restrictions.Or(
                        NHibernate.Criterion.Restrictions.Eq("ReversedDomain", lowerDomain),
                        NHibernate.Criterion.Restrictions.Eq("ReversedDomain", lowerDomain + ".*")
                    ), NHibernate.Criterion.Restrictions.Eq("ReversedDomain", tryUpperDomainn)));
            }
            else
            {
                query = query.Where(NHibernate.Criterion.Restrictions.Or(
                                        NHibernate.Criterion.Restrictions.Eq("ReversedDomain", lowerDomain),
                                        NHibernate.Criterion.Restrictions.Eq("ReversedDomain", lowerDomain + ".*")
                                    ));
            }
            return query.List().OrderBy(x => x.ReversedDomain.Replace("*", Z_CONST)).FirstOrDefault();
        }

        public static int DeleteDomainMappingsByShortcutKey(ShortcutKey shortcutKey, ISession session)
        {
            // Runs a bulk delete in the database and returns the number of rows removed. Unlike
            // MarkDeleted, it also removes soft-deleted rows and leaves no trace.
            return session.Query<DomainMapping>().Where(dm => dm.ShortcutKey == shortcutKey).Delete();
        }
    }
}
