/*
 * Stores per-page data for a shortcut, one record per package and prototype, and exposes it in two
 * ways. DapperPackageInfo inserts, updates and fetches rows of valdero_PrototypePackageInfo
 * asynchronously with Dapper and Dapper.Contrib. PrototypePackageInfo is the NHibernate entity,
 * with lookups scoped to a shortcut and optionally to one prototype or to the shortcut's current
 * TargetPrototype. Its two clone methods copy pages onto another shortcut and return an
 * original-to-clone dictionary, which PluginPageMapping.CloneShortcutToOther uses to copy the page
 * mappings.
 */
using System.Text.Json.Serialization;
using System;
using System.Collections.Generic;
using NHibernate.Criterion;
using NHibernate;
using System.Linq;
using System.Data;
using System.Threading.Tasks;
using Dapper;
using Dapper.Contrib.Extensions;
using NHibernate.Linq;

namespace ValdeRo.Model.NH;

/// <summary>
/// The Table attribute tells Dapper.Contrib which table InsertAsync and UpdateAsync write to.
/// ShortcutId is a raw Guid here, where the entity below holds a ShortcutKey.
/// </summary>
[Table("valdero_PrototypePackageInfo")]
public class DapperPackageInfo : DapperObject
{
    public virtual Guid PackageId { get; set; }
    public virtual Guid ShortcutId { get; set; }
    public virtual Guid? PrototypeId { get; set; }
    public virtual string PageName { get; set; }
    public virtual string PageTitle { get; set; }
    public virtual string FileName { get; set; }
    public virtual string PrettyUrl { get; set; }
    public virtual string MetaDescription { get; set; }
    public virtual DateTime? GenerationFailedTimestamp { get; set; }

    /// <summary>
    /// Create and Update each open and dispose their own write connection, so no transaction spans
    /// the two calls.
    /// </summary>
    public async Task Create(IDbDapper db)
    {
        using var conn = db.ConnectWrite();
        await conn.InsertAsync(this);
    }

    public async Task Update(IDbDapper db)
    {
        using var conn = db.ConnectWrite();
        await conn.UpdateAsync(this);
    }

    public static async Task<DapperPackageInfo> Get(IDbDapper db, Guid projectId, Guid shortcutId, Guid artboardId)
    {
        // artboardId is matched against PackageId. The $ string has no holes, so every value
        // travels as a Dapper parameter.
        string sql = $"select * from valdero_PrototypePackageInfo where PrototypeId = @projectId AND ShortcutId = @shortcutId AND PackageId = @artboardId";
        using var conn = db.ConnectRead();
        // Returns the first matching row, or null when none matches.
        return (await conn.QueryAsync<DapperPackageInfo>(sql, new { projectId, shortcutId, artboardId })).FirstOrDefault();
    }
}

public class PrototypePackageInfo : IdObject
{
    public virtual Guid PackageId { get; set; }
    public virtual ShortcutKey ShortcutKey { get; set; }
    public virtual Guid? PrototypeId { get; set; }
    public virtual string PageName { get; set; }
    public virtual string PageTitle { get; set; }
    public virtual string FileName { get; set; }
    public virtual string PrettyUrl { get; set; }
    public virtual string MetaDescription { get; set; }
    public virtual DateTime? GenerationFailedTimestamp { get; set; }

    /// <summary>
    /// Returns null when no row matches; NHibernate throws if more than one row matches.
    /// </summary>
    public static PrototypePackageInfo GetFromGuid(Guid id, ISession session) => session.CreateCriteria<PrototypePackageInfo>()
        .Add(Restrictions.Eq("id", id))
        .UniqueResult<PrototypePackageInfo>();

    public static PrototypePackageInfo GetFromPackageAndShortcut(Guid packageId, ShortcutKey shortcut, ISession session) => session.CreateCriteria<PrototypePackageInfo>()
        .Add(Restrictions.Eq("ShortcutKey", shortcut))
        .Add(Restrictions.Eq("PackageId", packageId))
        .UniqueResult<PrototypePackageInfo>();

    /// <summary>
    /// prettyUrl is lowercased before comparison and must not be null. The result is a list because
    /// pages from several prototypes of the shortcut can share one URL.
    /// </summary>
    public static IEnumerable<PrototypePackageInfo> GetFromPrettyUrlAndShortcut(string prettyUrl, ShortcutKey shortcut, ISession session) => session.CreateCriteria<PrototypePackageInfo>()
        .Add(Restrictions.Eq("ShortcutKey", shortcut))
        .Add(Restrictions.Eq("PrettyUrl", prettyUrl.ToLower()))
        .List<PrototypePackageInfo>();

    /// <summary>
    /// Adds a PrototypeId filter and uses UniqueResult, which throws if more than one row still
    /// matches.
    /// </summary>
    public static PrototypePackageInfo GetFromPrettyUrlAndShortcutForProto(string prettyUrl, ShortcutKey shortcut, Prototype prototype, ISession session) => session.CreateCriteria<PrototypePackageInfo>()
       .Add(Restrictions.Eq("ShortcutKey", shortcut))
       .Add(Restrictions.Eq("PrettyUrl", prettyUrl.ToLower()))
       .Add(Restrictions.Eq("PrototypeId", prototype.Id))
       .UniqueResult<PrototypePackageInfo>();

    /// <summary>
    /// fileName is lowercased the same way as the pretty URL above.
    /// </summary>
    public static PrototypePackageInfo GetFromFileNameAndShortcutForProto(string fileName, ShortcutKey shortcut, Prototype prototype, ISession session) => session.CreateCriteria<PrototypePackageInfo>()
       .Add(Restrictions.Eq("ShortcutKey", shortcut))
       .Add(Restrictions.Eq("FileName", fileName.ToLower()))
       .Add(Restrictions.Eq("PrototypeId", prototype.Id))
       .UniqueResult<PrototypePackageInfo>();

    /// <summary>
    /// Caps GetWithFileNameAndPrettyUrlForProto. No ordering is applied, so when more rows match,
    /// which ones are returned is not fixed.
    /// </summary>
    const int DEFAULT_MAX_RESULTS = 512;
    public static IList<PrototypePackageInfo> GetWithFileNameAndPrettyUrlForProto(ShortcutKey shortcut, Prototype prototype, ISession session) => session.CreateCriteria<PrototypePackageInfo>()
        .Add(Restrictions.Eq("ShortcutKey", shortcut))
        .Add(Restrictions.IsNotNull("FileName"))
        .Add(Restrictions.IsNotNull("PrettyUrl"))
        .Add(Restrictions.Eq("PrototypeId", prototype.Id))
        .SetMaxResults(DEFAULT_MAX_RESULTS)
        .List<PrototypePackageInfo>();

    public static IEnumerable<PrototypePackageInfo> GetFromShortcut(ShortcutKey shortcut, ISession session) => session.CreateCriteria<PrototypePackageInfo>()
        .Add(Restrictions.Eq("ShortcutKey", shortcut))
        .List<PrototypePackageInfo>();

    public static IEnumerable<PrototypePackageInfo> GetFromShortcutForProto(ShortcutKey shortcut, Prototype prototype, ISession session) => session.CreateCriteria<PrototypePackageInfo>()
        .Add(Restrictions.Eq("ShortcutKey", shortcut))
        .Add(Restrictions.Eq("PrototypeId", prototype.Id))
        .List<PrototypePackageInfo>();

    public static IEnumerable<PrototypePackageInfo> GetFromShortcutForCurrProto(ShortcutKey shortcut, ISession session)
    {
        // Without a current prototype there is nothing to match, and the query below would
        // dereference the null TargetPrototype.
        if (shortcut.TargetPrototype == null)
        {
            return [];
        }
        return session.QueryOver<PrototypePackageInfo>().Where(ppi => ppi.ShortcutKey == shortcut && ppi.PrototypeId == shortcut.TargetPrototype.Id).List();
    }

    /// <summary>
    /// Take(1) with SingleOrDefault returns one page that has a FileName, or null. No ordering is
    /// applied, so which page comes back is not fixed.
    /// </summary>
    public static PrototypePackageInfo GetOneFromShortcutForProto(ShortcutKey shortcut, Prototype prototype, ISession session) => session.QueryOver<PrototypePackageInfo>()
        .Where(ppi => ppi.ShortcutKey == shortcut && ppi.PrototypeId == prototype.Id && ppi.FileName != null)
        .Take(1)
        .SingleOrDefault();

    /// <summary>
    /// Matches every page of any listed shortcut, across all of their prototypes.
    /// </summary>
    public static IList<PrototypePackageInfo> GetFromShortcuts(IEnumerable<ShortcutKey> shortcuts, ISession session) => session.CreateCriteria<PrototypePackageInfo>()
        .Add(Restrictions.In("ShortcutKey", shortcuts.ToArray()))
        .List<PrototypePackageInfo>();

    public static IEnumerable<PrototypePackageInfo> GetFromShortcutsForCurrProto(IEnumerable<ShortcutKey> shortcuts, ISession session)
    {
        // Shortcuts without a TargetPrototype are dropped. Each remaining shortcut adds an OR
        // branch that pairs it with its own current prototype. For A with P1 and C with P3, the
        // filter is (A and P1) or (C and P3), so a page of A under P3 is not returned.
        var filtered = shortcuts.Where(s => s.TargetPrototype != null).ToList();
        var pairs = Restrictions.Disjunction();
        foreach (var s in filtered)
        {
            pairs.Add(Restrictions.And(Restrictions.Eq("ShortcutKey", s), Restrictions.Eq("PrototypeId", s.TargetPrototype.Id)));
        }
        return session.QueryOver<PrototypePackageInfo>()
            .Where(pairs)
            .List();
    }

    public static Dictionary<PrototypePackageInfo, PrototypePackageInfo> CloneShortcutCurrentToOther(ShortcutKey shortcutKeyOrig, ShortcutKey shortcutKeyNew, ISession session)
    {
        IList<PrototypePackageInfo> ppis = session.QueryOver<PrototypePackageInfo>()
        .Where(ppi => ppi.ShortcutKey == shortcutKeyOrig)
        .List();

        Dictionary<PrototypePackageInfo, PrototypePackageInfo> clonedMappings = new Dictionary<PrototypePackageInfo, PrototypePackageInfo>();
        // The original shortcut must have a TargetPrototype, and only pages of that current
        // prototype are copied.
        Guid currentPrototypeId = shortcutKeyOrig.TargetPrototype.Id;

        foreach (PrototypePackageInfo ppi in ppis)
        {
            if (ppi.PrototypeId == currentPrototypeId)
            {
                // Each clone keeps the same PrototypeId and PackageId and moves only to the new
                // shortcut. GenerationFailedTimestamp is not copied.
                var ppiClone = new PrototypePackageInfo
                {
                    FileName = ppi.FileName,
                    PackageId = ppi.PackageId,
                    PageName = ppi.PageName,
                    PageTitle = ppi.PageTitle,
                    PrettyUrl = ppi.PrettyUrl,
                    MetaDescription = ppi.MetaDescription,
                    PrototypeId = ppi.PrototypeId,
                    ShortcutKey = shortcutKeyNew
                };
                session.Save(ppiClone);
                // The keys are the loaded originals, so callers can map each old page to its
                // clone.
                clonedMappings.Add(ppi, ppiClone);
            }
        }
        return clonedMappings;
    }

    public static Dictionary<PrototypePackageInfo, PrototypePackageInfo> CloneShortcutRevToOther(ShortcutKey shortcutKeyOrig, ShortcutKey shortcutKeyNew, List<Guid> prototypePageIds, ISession session)
    {
        IList<PrototypePackageInfo> ppis = session.QueryOver<PrototypePackageInfo>()
        .Where(ppi => ppi.ShortcutKey == shortcutKeyOrig)
        .List();

        Dictionary<PrototypePackageInfo, PrototypePackageInfo> clonedMappings = new Dictionary<PrototypePackageInfo, PrototypePackageInfo>();

        foreach (PrototypePackageInfo ppi in ppis)
        {
            // Selects by package id rather than by prototype. A listed package that exists under
            // several prototypes of the shortcut is therefore copied once per prototype.
            // List.Contains scans the whole list for each page.
            if (prototypePageIds.Contains(ppi.PackageId))
            {
                var ppiClone = new PrototypePackageInfo
                {
                    FileName = ppi.FileName,
                    PackageId = ppi.PackageId,
                    PageName = ppi.PageName,
                    PageTitle = ppi.PageTitle,
                    PrettyUrl = ppi.PrettyUrl,
                    MetaDescription = ppi.MetaDescription,
                    PrototypeId = ppi.PrototypeId,
                    ShortcutKey = shortcutKeyNew
                };
                session.Save(ppiClone);
                clonedMappings.Add(ppi, ppiClone);
            }
        }
        return clonedMappings;
    }
}
