using NHibernate;
using NHibernate.Criterion;

namespace ValdeRo.Model.NH;

public partial class FilesystemNode
{
    private const char LIKE_ESCAPE = '!';

    /// Finds the nodes of the organization's workspaces whose name holds the query (an empty query
    /// finds every node), keeps those the predicate accepts and returns the first limit of them,
    /// shallowest first. Nodes in the trash are found too.
    public static async Task<List<FilesystemNodeSearchResult>> SearchByQuery(string query, Filesystem organizationFilesystem, int limit,
        Func<FilesystemNodeSearchResult, bool> predicate, ISession session)
    {
        var matches = await FindByName(query, organizationFilesystem, null, false, false, session);
        return matches.Where(predicate).Take(limit).ToList();
    }

    /// The search behind the workspace search box, paged later by LimitResults. With ancestorId it
    /// covers the ancestor's workspace, and the matches no deeper than the ancestor, which come first,
    /// are counted in Offset. With findSequence the query "a/b" finds the nodes named like "b" under
    /// a folder named like "a"; includeContent also matches the description of a file's link. The
    /// search always runs over the database, so requireSqlSearchResults is always met.
    public static async Task<FilesystemNodeSearchResults> SearchByQueryV2(string query, Filesystem organizationFilesystem, int limit, ISession session,
        Guid? ancestorId = null, bool findSequence = false, bool requireSqlSearchResults = false, bool includeContent = false)
    {
        var ancestor = ancestorId.HasValue ? GetNodeById(ancestorId.Value, session) : null;
        var matches = await FindByName(query, organizationFilesystem, ancestor?.Filesystem, findSequence, includeContent, session);

        int? offset = null;
        if (ancestor != null) {
            int ancestorDepth = GetAncestors(ancestor, session).Count;
            offset = matches.Count(m => m.Ancestors.Count <= ancestorDepth);
        }

        return new FilesystemNodeSearchResults(matches, limit, offset);
    }

    /// A page that came back full, out of more matches than it holds, has more behind it.
    public static bool HasMoreResults(int resultCount, int limit, int maxMatches)
        => resultCount >= limit && maxMatches > resultCount;

    private static async Task<List<FilesystemNodeSearchResult>> FindByName(string query, Filesystem organizationFilesystem, Filesystem? within,
        bool findSequence, bool includeContent, ISession session)
    {
        var parts = (query ?? "").Split(PATH_SEPARATOR, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        string? nameTerm = findSequence ? parts.LastOrDefault() : query?.Trim();

        Guid? organizationId = organizationFilesystem.SubInstanceIdColumn;
        Filesystem? fsAlias = null;
        ShortcutKey? skAlias = null;
        var dbQuery = session.QueryOver<FilesystemNode>()
            .JoinAlias(node => node.Filesystem, () => fsAlias)
            .Left.JoinAlias(node => node.TargetShortcut, () => skAlias)
            .Where(node => node.Parent != null)
            .Where(() => fsAlias!.SubInstanceIdColumn == organizationId);

        if (within != null) {
            var withinId = within.Id;
            dbQuery = dbQuery.Where(() => fsAlias!.Id == withinId);
        }

        if (!string.IsNullOrEmpty(nameTerm)) {
            string pattern = nameTerm.Replace("!", "!!").Replace("%", "!%").Replace("_", "!_");
            ICriterion match = new LikeExpression(nameof(Name), pattern, MatchMode.Anywhere, LIKE_ESCAPE, true);
            if (includeContent) {
                match = Restrictions.Or(match, new LikeExpression(nameof(skAlias) + "." + nameof(ShortcutKey.Description), pattern, MatchMode.Anywhere, LIKE_ESCAPE, true));
            }
            dbQuery = dbQuery.Where(match);
        }

        var found = await dbQuery.ListAsync();
        if (found.Count == 0) {
            return [];
        }

        // Every node of the workspaces holding a match, trashed ones included, is loaded once so that
        // each match gets its ancestors without a query of its own.
        var nodesByIdentity = GetNodesForFilesystems(found.Select(node => node.Filesystem.Id), true, session).ToDictionary(node => node.Identity);
        var results = found.Select(node => new FilesystemNodeSearchResult(node, GetLoadedAncestors(node, nodesByIdentity)));

        if (findSequence && parts.Length > 1) {
            results = results.Where(result => HasNamesInSequence(result.Ancestors, parts[..^1]));
        }

        return results.OrderBy(result => result.Ancestors.Count)
            .ThenBy(result => result.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static List<FilesystemNode> GetLoadedAncestors(FilesystemNode node, Dictionary<int, FilesystemNode> nodesByIdentity)
    {
        var ancestors = new List<FilesystemNode>();
        var parent = node.Parent;
        // The walk stops at a parent that is not loaded or already seen, so a stored cycle cannot loop.
        while (parent != null && nodesByIdentity.TryGetValue(parent.Identity, out var loadedParent) && !ancestors.Contains(loadedParent)) {
            ancestors.Insert(0, loadedParent);
            parent = loadedParent.Parent;
        }

        return ancestors;
    }

    /// Each name part must be held by an ancestor, in order from the root down.
    private static bool HasNamesInSequence(IList<FilesystemNode> ancestors, string[] names)
    {
        int next = 0;
        foreach (var ancestor in ancestors) {
            if (next < names.Length && ancestor.Name.Contains(names[next], StringComparison.OrdinalIgnoreCase)) {
                next++;
            }
        }

        return next == names.Length;
    }
}

/// A node found by FilesystemNode.SearchByQuery or SearchByQueryV2, with its ancestors from the root down.
public class FilesystemNodeSearchResult(FilesystemNode node, IList<FilesystemNode> ancestors)
{
    internal FilesystemNode Node { get; } = node;
    internal IList<FilesystemNode> Ancestors { get; } = ancestors;

    public string Name => Node.Name;
    public FilesystemNode.Type Type => Node.NodeType;
    public DateTime LastModified => Node.ModifiedOn ?? Node.CreatedOn;
    public Filesystem Filesystem => Node.Filesystem;
    public ShortcutKey? TargetShortcut => Node.TargetShortcut;
    public List<Guid> AncestorsList => Ancestors.Select(ancestor => ancestor.Id).ToList();

    /// A node goes to the trash with everything under it, so a trashed ancestor means a trashed node.
    public bool IsTrashedOrHasAncestorTrashed => Node.DeletedOn != null || Ancestors.Any(ancestor => ancestor.DeletedOn != null);

    /// The names below the node with the id from, when it is an ancestor, e.g. "Designs/Home";
    /// otherwise the path from the organization down, e.g. "/Team Space/Designs/Home".
    public string GetPath(Guid? from = null)
    {
        var chain = Ancestors.Append(Node).ToList();
        int start = from.HasValue ? chain.FindIndex(node => node.Id == from.Value) : -1;
        if (start >= 0) {
            return string.Join(FilesystemNode.PATH_SEPARATOR, chain.Skip(start + 1).Select(node => node.Name));
        }

        var names = chain.Where(node => !node.IsRoot).Select(node => node.Name).Prepend(Filesystem.DisplayName);
        return FilesystemNode.PATH_SEPARATOR + string.Join(FilesystemNode.PATH_SEPARATOR, names);
    }
}

/// The matches of FilesystemNode.SearchByQueryV2, shallowest first, before they are paged.
public class FilesystemNodeSearchResults(List<FilesystemNodeSearchResult> matches, int limit, int? offset)
{
    private readonly List<FilesystemNodeSearchResult> _Matches = matches;
    private readonly int _Limit = limit;

    /// With a search under an ancestor, the number of leading matches that lie no deeper than it;
    /// LimitResults drops them from its page, which then holds limit minus offset matches.
    public int? Offset { get; } = offset;

    /// No index service is asked; the matches come from the database.
    public bool SqlSearchUsed => true;

    /// Keeps the matches that are not in the trash and whose workspace the user can view.
    public FilesystemNodeSearchResults FilterFileNodes(Guid? userId, IEnumerable<SharedFilesystemMapping>? acceptedUserMappings, ISession session)
    {
        var user = userId.HasValue ? User.GetUserByGuid(userId.Value, session) : null;
        var canViewByFilesystem = new Dictionary<Guid, bool>();
        bool CanView(Filesystem filesystem)
        {
            if (!canViewByFilesystem.TryGetValue(filesystem.Id, out bool canView)) {
                canView = canViewByFilesystem[filesystem.Id] = filesystem.CanUserOrAnyoneWithLinkViewContent(user, acceptedUserMappings, session);
            }
            return canView;
        }

        var kept = _Matches.Where(match => !match.IsTrashedOrHasAncestorTrashed && CanView(match.Filesystem)).ToList();
        return new FilesystemNodeSearchResults(kept, _Limit, Offset);
    }

    /// The page is the first limit matches, less, with restrictToDepth, those no deeper than the
    /// node trim (found among the matches and their ancestors); nodes of other branches at that
    /// depth stay. maxMatches counts every match that passes the depth test.
    public (List<FilesystemNodeSearchResult> result, int maxMatches) LimitResults(bool restrictToDepth, Guid? trim)
    {
        int? trimDepth = restrictToDepth && trim.HasValue ? GetDepth(trim.Value) : null;
        bool IsDeepEnough(FilesystemNodeSearchResult match) => trimDepth == null || match.Ancestors.Count > trimDepth;

        return (_Matches.Take(_Limit).Where(IsDeepEnough).ToList(), _Matches.Count(IsDeepEnough));
    }

    private int? GetDepth(Guid nodeId)
    {
        foreach (var match in _Matches) {
            if (match.Node.Id == nodeId) {
                return match.Ancestors.Count;
            }

            int index = match.AncestorsList.IndexOf(nodeId);
            if (index >= 0) {
                return index;
            }
        }

        return null;
    }
}
