/*
 * Describes one search request: the query, the fields to search, filters by project type,
 * organization, filesystem, node, user and date, a sort order, a paging cursor and a result cap
 * that defaults to 25. Query has no storage of its own: setting it replaces Terms with a new
 * SearchTerms, and reading it returns Terms.Query.
 */
using System.Diagnostics.CodeAnalysis;
using Quaratia.Cloud.Search.Shared.Model;

namespace ValdeRo.Shared.Models.Search;

public record SearchQuery
{
    public SearchTerms Terms { get; init; }

    /// <summary>
    /// MemberNotNull tells nullable analysis that Terms is set once Query is, and required forces
    /// Query at construction.
    /// </summary>
    [MemberNotNull(nameof(Terms))]
    public required string Query
    {
        [MemberNotNull(nameof(Terms))]
        get => Terms.Query;
        [MemberNotNull(nameof(Terms))]
        init => Terms = new SearchTerms(value);
    }
    
    public SearchField Fields { get; init; } = SearchField.Default;
    
    public ShortcutType[]? ProjectFilter { get; init; } = null;
    
    public bool IncludeArchived { get; set; }
    
    public bool ExcludeFolders { get; init; }

    public Guid[]? Organizations { get; init; } = null;
    
    public Guid[]? Filesystems { get; init; } = null;
    
    public Guid? TargetNode { get; init; } = null;
    
    public Guid? RootNode { get; init; } = null;

    public UserFilter? UserFilter { get; init; } = null;
    
    public DateFilter? DateFilter { get; init; } = null;
    
    public SearchSort Sort { get; init; } = SearchSort.Default;
    
    public SearchCursor? After { get; init; } = null;

    public int MaxResults { get; init; } = 25;

    public bool DebugInfo { get; init; }
}
