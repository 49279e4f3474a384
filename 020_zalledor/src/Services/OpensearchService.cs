/*
 * Runs deep search for a user. DeepSearch narrows the requested filesystems to those the user can
 * load. RunQuery then builds one OpenSearch bool query: hard filters from BuildFilters, scoring
 * clauses from BuildShould, plus highlight, sort and index-boost settings. BuildDeepResults turns
 * each hit into a typed result, and DeepSearch sorts those results into per-kind lists. Scoring
 * clauses carry query names that come back in MatchedQueries; the result builders read those names
 * to choose the highlight text and hit type. The same marker constants wrap both server highlights
 * and locally built highlights. A separate path decides whether deep search is on for a user, from
 * config or from a cached list of user ids.
 */
using System.Linq.Expressions;
using System.Text.Json;
using ValdeRo.Shared.Models;
using OpenSearch.Client;
using Quaratia.Cloud.Search.Shared.Model;
using ValdeRo.Config;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models.Search;
using zalledor.Services.Interfaces;
using zalledor.Utils;
using Filesystem = ValdeRo.Model.NH.Filesystem;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using NHibernate.Linq;
using NHibernate.Multi;
using SearchQuery = ValdeRo.Shared.Models.Search.SearchQuery;
using TextQueryType = OpenSearch.Client.TextQueryType;

namespace zalledor.Services;

/// <summary>
/// Service for delivering site searches and managing search indexes for sites.
/// </summary>
public class OpensearchService : ISearchService
{
    /// <summary>
    /// Mapping of Opensearch index to <see cref="SearchField"/> for validating search indexes.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, SearchField> INDEX_TO_FIELDS = new Dictionary<string, SearchField>
    {
        { NodeDocument.IndexName, SearchField.ProjectName },
        { PageDocument.IndexName, SearchField.RpPageName },
        { FeedbackDocument.IndexName, SearchField.Issues },
        { PublishNoteDocument.IndexName, SearchField.PublishNotes }
    };

    private readonly IOpenSearchClient _Client;
    private readonly OrganizationService _OrgService;
    private readonly FilesystemService _FsService;
    private readonly LocalCacheService _LocalCacheService;
    private readonly IOptions<OpensearchConfig> _Options;
    private readonly ILogger<OpensearchService> _Logger;

    /// <summary>
    /// Reads Value on each access instead of keeping a copy, so every request picks up whatever
    /// Value the options object currently returns.
    /// </summary>
    private OpensearchConfig Config => _Options.Value;

    public OpensearchService(IOpenSearchClient client,
        OrganizationService orgService,
        FilesystemService fsService,
        LocalCacheService localCacheService,
        IOptions<OpensearchConfig> options,
        ILogger<OpensearchService> logger)
    {
        _Client = client;
        _OrgService = orgService;
        _FsService = fsService;
        _LocalCacheService = localCacheService;
        _Options = options;
        _Logger = logger;
    }

    /// <summary>
    /// Main entrypoint for deep search
    /// </summary>
    public async Task<DeepSearchDataJs> DeepSearch(string search,
        User searchUser,
        bool includeArchived = true,
        int limit = 25)
    {
        // Fields is set to All, so BuildIndices and BuildShould test every flag against All.
        // MaxResults becomes the request Size, which defaults to 25 hits.
        var query = new SearchQuery
        {
            // An empty field binds as null; SearchTerms needs a string.
            Query = search ?? string.Empty,
            Fields = SearchField.All,
            IncludeArchived = includeArchived,
            MaxResults = limit,
        };

        // Validation also trims the query, so input made only of whitespace becomes empty and is
        // caught by the length check below.
        var validatedQuery = await ValidateFilesystems(query, searchUser);
        // Returns empty lists when the trimmed query is empty or no requested filesystem is
        // loadable by the user. Otherwise the filesystem Terms filter would receive no ids.
        if (validatedQuery.Query.Length == 0 || validatedQuery.Filesystems == null || validatedQuery.Filesystems?.Length == 0)
        {
            return new DeepSearchDataJs();
        }

        // Only these two kinds of account get explain output, matched query names and exception
        // text. The same flag turns on Explain in the request.
        var addDebugInfo = searchUser.IsQuaratiaAccount() || searchUser.IsDebugAccount();

        // paginate is false here. The sort has no id tiebreaker and total hit tracking is off, so
        // this is a single page of at most MaxResults hits.
        var response = await RunQuery(validatedQuery, false, addDebugInfo);
        var resultsData = new DeepSearchDataJs();
        if (addDebugInfo)
        {
            // Debug fields are copied before the validity check, so a failed request still reports
            // its debug text and exception to flagged users.
            resultsData.DebugInfo = response?.DebugInformation;
            resultsData.Exception = response?.OriginalException?.ToString();
        }

        // A null or invalid response returns the empty lists, plus any debug fields, instead of
        // throwing.
        if (response is not { IsValid: true })
        {
            return resultsData;
        }

        // One page hit can yield several results, for example a name result plus several
        // text-fragment results.
        var results = BuildDeepResults(response.Hits, addDebugInfo);
        foreach (var result in results)
        {
            // Each result kind goes to its own list. A DeepSearchJs subtype not matched here is
            // dropped.
            switch (result)
            {
                case WorkspaceSearchJs workspace:
                    resultsData.WorkspaceNameResults.Add(workspace);
                    break;
                case FolderSearchJs folder:
                    resultsData.FolderNameResults.Add(folder);
                    break;
                case ProjectSearchJs project:
                    resultsData.ProjectNameResults.Add(project);
                    break;
                case PageNameSearchJs page:
                    resultsData.PageNameResults.Add(page);
                    break;
                case RpSearchJs rp:
                    resultsData.RpResults.Add(rp);
                    break;
                case CanvasSearchJs canvas:
                    resultsData.CanvasResults.Add(canvas);
                    break;
                case DocumentSearchJs document:
                    resultsData.DocumentResults.Add(document);
                    break;
                case CommentSearchJs comment:
                    resultsData.CommentResults.Add(comment);
                    break;
                case NoteSearchJs note:
                    resultsData.NotesResults.Add(note);
                    break;
            }
        }

        return resultsData;
    }

    /// <summary>
    /// Wraps a whole value in the same markers the server highlighter uses. Name and shortcut hits
    /// use this because the whole field matched rather than a fragment.
    /// </summary>
    private static string GetHighlightedPhrase(string phrase)
    {
        return HIGHLIGHT_PRE + phrase + HIGHLIGHT_POST;
    }
    /// <summary>
    /// Sends one search over the indices chosen by query.Fields. Every filter must match and adds
    /// no score. If there is at least one should clause, at least one must match. With none,
    /// int.Min(1, 0) = 0, every filtered document matches and the sort alone orders them.
    /// </summary>
    private async Task<ISearchResponse<OpensearchDocument>> RunQuery(SearchQuery query,
        bool paginate,
        bool addDebugInfo)
    {
        var filters = BuildFilters(query);
        var should = BuildShould(query);
        // With RequireFieldMatch off, any listed field may be highlighted even if the match came
        // from another field. Each field yields one fragment, best-scoring first. IndicesBoost
        // multiplies node and page scores by configured factors, which shifts them against
        // feedback and note hits.
        var q = new SearchDescriptor<OpensearchDocument>()
            .Index(BuildIndices(query.Fields))
            .Source(BuildGlobalFields(query))
            .Query(q => q
                .Bool(b => b
                    .Filter(filters)
                    .Should(should)
                    .MinimumShouldMatch(int.Min(1, should.Count))
                )
            )
            .Highlight(h => h.RequireFieldMatch(false)
                .NumberOfFragments(1)
                .Order(HighlighterOrder.Score)
                .PreTags(HIGHLIGHT_PRE)
                .PostTags(HIGHLIGHT_POST)
                .Fields(
                    f => f.Field("Name.keyword"),
                    f => f.Field("Name"),
                    f => f.Field("Text"),
                    f => f.Field("Shortcut"),
                    f => f.Field("Subtitle")
                )
            )
            .Sort(BuildSort(query, paginate))
            .Size(query.MaxResults)
            .Explain(addDebugInfo)
            .IndicesBoost(ib => ib.Add(NodeDocument.IndexName, Config.NodeBoost)
                .Add(PageDocument.IndexName, Config.PageBoost));
        // After is the cursor from the previous page. BuildPager turns it into search_after values
        // whose order and types must line up with the sort from BuildSort.
        if (query.After != null)
        {
            q = q.SearchAfter(BuildPager(query));
        }
        // Turning off total hit tracking lets the server stop counting once enough hits are
        // collected, since no total is needed.
        if (!paginate)
        {
            q = q.TrackTotalHits(false);
        }
        var response = await _Client.SearchAsync<OpensearchDocument>(q);
        return response;
    }

    /// <summary>
    /// Validates the <see cref="User"/> is able to query for all the Organizations and Filesystems
    /// in the search query.<br/>
    /// No queried orgs/workspaces:<br/>
    /// - Query for all
    /// </summary>
    private async Task<SearchQuery> Validate(SearchQuery query, User searchUser)
    {
        // The user's orgs and filesystems are loaded separately, and each requested list is
        // intersected with the matching allowed list.
        var allUserOrgs = await _OrgService.GetUserOrganizations(searchUser);
        var userOrgs = allUserOrgs.Select(js => js.Id);
        var userFilesystems = await _FsService.GetUserFilesystems(searchUser, new LoadWorkspacesOptions
        {
            IncludeFilesystemsWhereUserAdmin = true,
            SkipInitializingUser = true,
            IncludeFilesystemsProperties = false,
            IncludeFilesystemsToJoin = true,
            SkipCalculateFullFilesystemJs = true,
            IncludeArchivedFilesystems = query.IncludeArchived
        });
        var userFiles = userFilesystems.AllFilesystems.Select(f => f.Id);

        // A null request falls back to all of the user's orgs. An empty array stays empty, because
        // intersecting with nothing gives nothing.
        var organizations = query.Organizations?.Intersect(userOrgs) ?? userOrgs;
        var filesystems = query.Filesystems?.Intersect(userFiles) ?? userFiles;

        // with returns a copy that changes only these members. Every list in the copy is
        // materialised with ToArray.
        return query with
        {
            Query = query.Query.Trim(),
            Organizations = organizations.ToArray(),
            Filesystems = filesystems.ToArray()
        };
    }

    /// <summary>
    /// Validates the <see cref="User"/> is able to query the Organizations in the search query.<br/>
    /// No queried orgs:<br/>
    /// - Query for all
    /// </summary>
    private async Task<SearchQuery> ValidateOrgs(SearchQuery query, User searchUser)
    {
        var allUserOrgs = await _OrgService.GetUserOrganizations(searchUser);
        var userOrgs = allUserOrgs.Select(js => js.Id);
        // Requested orgs the user does not belong to are dropped. Example: requested [O1, O9] with
        // user orgs [O1, O2] gives [O1].
        var organizations = query.Organizations?.Intersect(userOrgs) ?? userOrgs;

        return query with
        {
            Query = query.Query.Trim(),
            Organizations = organizations.ToArray()
        };
    }

    /// <summary>
    /// Validates the <see cref="User"/> is able to query the given Filesystems in the search query.<br/>
    /// No queried Filesystems:<br/>
    /// - Query for all
    /// </summary>
    private async Task<SearchQuery> ValidateFilesystems(SearchQuery query, User searchUser)
    {
        // Unlike Validate, this load also passes IncludeSharedAssetFilesystems. Archived
        // filesystems are included only when the query asks for them.
        var userFilesystems = await _FsService.GetUserFilesystems(searchUser, new LoadWorkspacesOptions
        {
            IncludeFilesystemsWhereUserAdmin = true,
            SkipInitializingUser = true,
            IncludeFilesystemsProperties = false,
            IncludeFilesystemsToJoin = true,
            SkipCalculateFullFilesystemJs = true,
            IncludeArchivedFilesystems = query.IncludeArchived,
            IncludeSharedAssetFilesystems = true
        });

        var userFiles = userFilesystems.AllFilesystems.Select(f => f.Id);
        // Example: requested [A, X] with user filesystems [A, B] gives [A]. A null request gives
        // [A, B]. An empty requested array gives [], and DeepSearch then returns nothing.
        var filesystems = query.Filesystems?.Intersect(userFiles) ?? userFiles;

        return query with
        {
            Query = query.Query.Trim(),
            Filesystems = filesystems.ToArray()
        };
    }

    private static Indices BuildIndices(SearchField filter)
    {
        // None searches every index matching the cloud-* pattern instead of the mapped ones.
        if (filter == SearchField.None)
            return Indices.Index("cloud-*");

        // Each mapped index whose flag shares any bit with the filter is included. A filter
        // containing ProjectName selects the node index, plus any other index whose flag overlaps
        // it.
        var indices = INDEX_TO_FIELDS
            .Where(kv => (filter & kv.Value) != 0)
            .Select(kv => kv.Key);

        return Indices.Index(indices);
    }

    /// <summary>
    /// Builds the query filters that are list of search constraints that all results must match.
    /// e.g. Have an index in this filesystem, have an index which matches this shortcut, etc.
    /// </summary>
    private static List<Func<QueryContainerDescriptor<OpensearchDocument>, QueryContainer>> BuildFilters(SearchQuery query)
    {
        // These three apply to every search: the validated filesystem ids, no DeletedOn value, and
        // no shortcut-type nodes.
        var filters = new List<Func<QueryContainerDescriptor<OpensearchDocument>, QueryContainer>>
        {
            f => f.Terms(t => t.Field(d => d.FilesystemId).Terms(query.Filesystems)),
            f => f.Bool(b => b.MustNot(q => q.Exists(e => e.Field("DeletedOn")))),
            f => f.Bool(b => b.MustNot(q => q.Term(t => t.Field("NodeType").Value(NodeType.Shortcut)))),
        };
        // A null or empty org list adds no org filter, so results span every org within the
        // allowed filesystems.
        if (query.Organizations != null && query.Organizations.Length > 0)
        {
            filters.Add(f => f.Terms(t => t.Field(d => d.OrganizationId).Terms(query.Organizations)));
        }

        if (query.ProjectFilter != null)
        {
            // Null means the type settings ask for no constraint, so nothing is added.
            var projectQuery = BuildTypeFilter(query.ProjectFilter, query.ExcludeFolders);
            if (projectQuery != null)
            {
                filters.Add(projectQuery);
            }
        }
        if (query.TargetNode.HasValue)
        {
            // Pins results to documents of a single node id.
            filters.Add(f => f.Term(t => t.Field(d => d.NodeId).Value(query.TargetNode)));
        }
        if (query.RootNode.HasValue)
        {
            // RootNode is compared as a single term against Path, so only documents whose Path
            // field contains that exact value match.
            filters.Add(f => f.Term(t => t.Field(d => d.Path).Value(query.RootNode)));
        }
        // The null-conditional makes the comparison false for a null filter, so no user filter is
        // added.
        if (query.UserFilter?.UserIds.Length > 0)
        {
            var userQuery = BuildUserFilter(query.UserFilter);
            if (userQuery != null)
            {
                filters.Add(userQuery);
            }
        }
        if (query.DateFilter != null)
        {
            // BuildDateFilter throws for an unknown filter type, and the exception leaves RunQuery
            // before any request is sent.
            var dateQuery = BuildDateFilter(query.DateFilter);
            if (dateQuery != null)
            {
                filters.Add(dateQuery);
            }
        }
        return filters;
    }

    /// <summary>
    /// Builds a query that filters to either:<br/>
    /// - Include results of the given file types and/or results without a file type (folders)<br/>
    /// - Include results without a file type only, when no types are given<br/>
    /// - Include results of the given file types only, when folders are excluded<br/>
    /// </summary>
    private static Func<QueryContainerDescriptor<OpensearchDocument>, QueryContainer>? BuildTypeFilter(ShortcutType[] types, bool excludeFolders)
    {
        Func<QueryContainerDescriptor<OpensearchDocument>, QueryContainer> ofTypes =
            f => f.Terms(t => t.Field(d => d.FileType).Terms(types));
        Func<QueryContainerDescriptor<OpensearchDocument>, QueryContainer> withoutFileType =
            f => f.Bool(b => b.MustNot(mn => mn.Exists(e => e.Field(d => d.FileType))));

        // Example: types [A] with folders kept matches documents whose FileType is A or that have
        // no FileType at all.
        if (!excludeFolders && types.Length > 0)
        {
            return f => f.Bool(b => b
                .Should(ofTypes, withoutFileType)
                .MinimumShouldMatch(1)
            );
        }

        // No types while folders are kept matches only documents without a FileType.
        if (!excludeFolders)
        {
            return withoutFileType;
        }

        // With folders excluded, only documents of the listed types match.
        if (types.Length > 0)
        {
            return ofTypes;
        }
        // Folders excluded and no types given: no type filter is added.
        return null;
    }

    /// <summary>
    /// Builds a query that filters to include only results with a given CreatedBy/ModifiedBy
    /// </summary>
    private static Func<QueryContainerDescriptor<OpensearchDocument>, QueryContainer>? BuildUserFilter(UserFilter filter)
    {
        // Returns null for an empty list, so no filter is added that no document could match.
        if (filter.UserIds.Length == 0)
        {
            return null;
        }
        // Any other filter type yields null, and BuildFilters then adds nothing.
        return filter.Type switch
        {
            UserFilterTypes.CreatedBy => f => f.Terms(t => t.Field(d => d.CreatedBy).Terms(filter.UserIds)),
            UserFilterTypes.ModifiedBy => f => f.Terms(t => t.Field(d => d.ModifiedBy).Terms(filter.UserIds)),
            _ => null
        };
    }

    /// <summary>
    /// Builds a query that filters to include only results with a given Createdon/ModifiedOn
    /// </summary>
    private static Func<QueryContainerDescriptor<OpensearchDocument>, QueryContainer> BuildDateFilter(DateFilter filter)
    {
        // An unrecognised type throws instead of silently dropping the date constraint.
        var field = filter.Type switch
        {
            DateFilterTypes.CreatedOn => "CreatedOn",
            DateFilterTypes.ModifiedOn => "ModifiedOn",
            _ => throw new ArgumentOutOfRangeException($"Unknown filter type: {filter}")
        };

        // Start is always an inclusive lower bound. End adds an inclusive upper bound only when
        // set, so an open range has no upper limit.
        return q => q.DateRange(dr =>
        {
            dr = dr.Field(field).GreaterThanOrEquals(filter.Start);
            if (filter.End.HasValue)
            {
                dr = dr.LessThanOrEquals(filter.End.Value);
            }
            return dr;
        });
    }

    /// <summary>
    /// Builds the list of shoulds (or queries) the response must match some number of.
    /// These build up different queries between the four base index types
    /// - Shortcuts
    /// - Project+Page+Workspace Names
    /// - Page text
    /// - Comments+Notes text
    /// </summary>
    private static List<Func<QueryContainerDescriptor<OpensearchDocument>, QueryContainer>> BuildShould(SearchQuery query)
    {
        // We don't need a queries if it's asking for the default query -- we'll just match against any
        // document type matching the filters
        if (query.Query.Length == 0)
        {
            return [];
        }

        // Each clause added here is independent. RunQuery requires at least one to match, and the
        // scores of all matching clauses add together.
        var queries = new List<Func<QueryContainerDescriptor<OpensearchDocument>, QueryContainer>>();

        // We are name matching (filename or page name)
        if ((query.Fields & SearchField.ProjectName) != 0)
        {
            // This is if we want to match against shortcuts; if it has a short enough name we'll boost shortcuts
            var shortcutQuery = BuildShortcutQuery(query);
            // Null when the query neither parses as a shortcut nor is 2 to 6 characters long.
            if (shortcutQuery != null)
            {
                queries.Add(shortcutQuery);
            }
        }

        // Match against project and page names
        if ((query.Fields & (SearchField.ProjectName | SearchField.RpPageName)) != 0)
        {
            queries.Add(BuildNameQuery(query));
        }

        // Match against text content
        if ((query.Fields & SearchField.DeepSearch) != 0)
        {
            queries.Add(BuildDeepSearch(query));
        }

        // Match against comment + note text
        if ((query.Fields & SearchField.CommentsAndNotes) != 0)
        {
            queries.Add(BuildTextSearch(query));
        }

        // Match against subtitle text
        if ((query.Fields & SearchField.Updated) != 0)
        {
            // This clause is named SUBTITLE_MATCH, so node results it matches can report a
            // Subtitle hit type.
            queries.Add(BuildSubtitleSearch(query));
        }

        return queries;
    }

    /// <summary>
    /// Plain marker strings, not markup. The same pair goes to the server highlighter, to the
    /// inner-hit highlighter and to GetHighlightedPhrase, so every highlight uses one format.
    /// </summary>
    private const string HIGHLIGHT_PRE = "__HL_PRE__";
    private const string HIGHLIGHT_POST = "__HL_POST__";

    /// <summary>
    /// Key of the inner hits on nested text fragments. GetSlimPageResult looks them up by this
    /// name.
    /// </summary>
    private const string INNER_FRAG_MATCHES = "innerFrags";
    /// <summary>
    /// Query names that the result builders look for in MatchedQueries to pick the highlight and
    /// hit type.
    /// </summary>
    private const string NAME_MATCH = "name";
    private const string SHORTCUT_MATCH = "shortcut";
    private const string SUBTITLE_MATCH = "subtitle";

    /// <summary>
    /// Builds the shortcut portion of the query: an exact shortcut match, or a prefix match for
    /// queries short enough to be a partial shortcut.
    /// </summary>
    private static Func<QueryContainerDescriptor<OpensearchDocument>, QueryContainer>? BuildShortcutQuery(SearchQuery query)
    {
        // Example: "ab" and "abcdef" count as possible partial shortcuts. "a" and a 7-character
        // string do not, unless ShortcutParameter parses them as a full shortcut.
        var isShortcut = ShortcutParameter.TryParse(query.Query, out _);
        var couldBePartialShortcut = query.Query.Length > 1 && query.Query.Length <= 6;
        if (!isShortcut && !couldBePartialShortcut)
        {
            return null;
        }
        var queries = new List<Func<QueryContainerDescriptor<OpensearchDocument>, QueryContainer>>();
        if (isShortcut)
        {
            // An exact shortcut term has boost 1000, far above the prefix boost of 7, so a full
            // shortcut match outranks any partial one.
            queries.Add(q => q.Term(t => t.Field("Shortcut").Value(query.Query).Boost(1000)));
        }
        if (couldBePartialShortcut)
        {
            queries.Add(q => q.Prefix(p => p.Field("Shortcut").Value(query.Query).Boost(7)));
        }
        // The _index filter limits this clause to node documents. Its name lets GetSlimNodeResult
        // treat the hit as a shortcut match.
        return sh => sh.Bool(b => b
                .Filter(f => f.Term(t => t.Field("_index").Value(NodeDocument.IndexName)))
                .Should(queries)
                .Name(SHORTCUT_MATCH)
                .MinimumShouldMatch(1)
        );
    }

    /// <summary>
    /// Query matching against the project name,
    /// page name, workspace name, file name or sitemap name.
    /// </summary>
    private static Func<QueryContainerDescriptor<OpensearchDocument>, QueryContainer> BuildNameQuery(SearchQuery query)
    {
        // ConstantScore gives a fixed 1000 to a node, or 50 to a page, whose whole Name.keyword
        // equals the trimmed query, whatever the term statistics.
        var queryFuncs = new List<Func<QueryContainerDescriptor<OpensearchDocument>, QueryContainer>>
        {
            // Exact matches of the query as typed (no analysis/fuzziness applied) rank highest
            q => q.ConstantScore(c => c
                    .Filter(f => f.Bool(b => b.Filter(
                        bf => bf.Term(t => t.Field("_index").Value(NodeDocument.IndexName)),
                        bf => bf.Term(t => t.Field("Name.keyword").Value(query.Query))
                    )))
                    .Boost(1000)
                )
                .Name("project name exact"),
            q => q.ConstantScore(c => c
                    .Filter(f => f.Bool(b => b.Filter(
                        bf => bf.Term(t => t.Field("_index").Value(PageDocument.IndexName)),
                        bf => bf.Term(t => t.Field("Name.keyword").Value(query.Query))
                    )))
                    .Boost(50)
                )
                .Name("page name exact"),
        };

        // With a single search term, match against the term itself
        if (!query.Terms.HasMulti)
        {
            // Either the cross-field match, which needs all analysed tokens across the suggestion
            // and n-gram fields with the suggestion field weighted 10, or the bool-prefix match
            // must hit. The prefix match lets a partly typed word match and is weighted by
            // PrefixBoost.
            queryFuncs.Add(q => q.Bool(b =>
                    b.Should(
                            should => should.MultiMatch(mm => mm
                                .Query(query.Query)
                                .Fields(f => f
                                    .Field(OpensearchDocument.NAME_SUGGESTION_FIELD, 10)
                                    .Field(OpensearchDocument.NAME_2GRAM_FIELD)
                                    .Field(OpensearchDocument.NAME_3GRAM_FIELD))
                                .Type(TextQueryType.CrossFields).Operator(Operator.And)
                            ).Name("single term cross fields"),
                            should => should.MultiMatch(mm => mm
                                .Query(query.Query)
                                .Fields(OpensearchDocument.NAME_SUGGESTION_FIELDS)
                                .Type(TextQueryType.BoolPrefix)
                                .Boost(query.Terms.PrefixBoost))
                            .Name("single term bool prefix")
                        )
                        .MinimumShouldMatch(1)
                )
            );
        }
        else
        {
            // Builds one fuzzy Match on Name for each head term, with the edit distance taken from
            // GetFuzziness and the first letter fixed. Example: "dashbord" (8 characters) allows 2
            // edits, so it can match "dashboard".
            var fuzzyMusts = query.Terms.HeadTerms
                .Select(term =>
                    new Func<QueryContainerDescriptor<OpensearchDocument>, QueryContainer>(qq =>
                        qq.Match(m => m
                            .Field("Name")
                            .Query(term)
                            .Fuzziness(GetFuzziness(term))
                            .PrefixLength(1) // first letter must match
                            .MaxExpansions(20) // guard against huge term counts
                            .Boost(0) // purely structural: must match but does not add to score
                        )
                        .Name(term + " fuzzy must")
                    )
                )
                .ToArray();

            // The must clause requires the head terms to match, either all tokens across fields or
            // every term fuzzily. The last term, possibly still being typed, only adds score,
            // because should clauses beside a must are optional.
            queryFuncs.Add(q =>
                q.Bool(b => b
                    .Must(m => m.Bool(mb => mb
                        .Should(
                            should => should.MultiMatch(mm => mm
                                    .Query(query.Terms.Head)
                                    .Fields(f => f
                                        .Field(OpensearchDocument.NAME_SUGGESTION_FIELD, 5)
                                        .Field(OpensearchDocument.NAME_2GRAM_FIELD)
                                        .Field(OpensearchDocument.NAME_3GRAM_FIELD, 1.2))
                                    .Type(TextQueryType.CrossFields)
                                    .Operator(Operator.And)
                                )
                                .Name("multi term cross fields"),
                            should => should.Bool(tb => tb.Must(fuzzyMusts))
                                .Name("multi term typo tolerant")
                        )
                    ))
                    .Should(
                        should => should.MultiMatch(mm => mm
                                .Query(query.Terms.Last)
                                .Fields(OpensearchDocument.NAME_SUGGESTION_FIELDS)
                                .Type(TextQueryType.BoolPrefix)
                                .Boost(query.Terms.PrefixBoost)
                            )
                            .Name("multi term final bool prefix"),
                        should =>
                        {
                            // Queries of n terms tend to overshoot and match against n > x terms. Sometimes we actually want
                            // to match against 5 term prefix with a single term query, but we want the sort order to
                            // prefer exact matches on all terms.
                            if (query.Terms.Last.Length < 3)
                            {
                                // Returning null leaves the phrase clause out when the last term
                                // is shorter than 3 characters.
                                return null;
                            }
                            return should.MatchPhrase(mp => mp
                                    .Field("Name")
                                    .Query(query.Query)
                                    .Slop(0) // exact phrase, in order, no extra/missing words
                                    .Boost(3) // in particular, rank above the typo/fuzzy version
                                )
                                .Name("multi term final term");
                        }
                    )
                )
            );
        }
        // DisMax scores a document by its best clause plus 0.01 times each other matching clause.
        // One strong clause decides the rank instead of many weak ones adding up. Example: exact
        // project name 1000 plus a cross-field score of 8 gives 1000.08.
        return q => q
            .DisMax(dm => dm
                .Queries(queryFuncs)
                .TieBreaker(0.01)
            )
            .Name(NAME_MATCH);
    }

    /// <summary>
    /// Depending on the number of characters in the match term,
    /// perform exact(0), single-char(1), or two-char (2) edit distance match
    /// </summary>
    private static Fuzziness GetFuzziness(string term)
    {
        // Example: "cat" (3 characters) must match exactly, "menu" or "login" (4 to 5) allow one
        // edit, and "settings" (8) allows two.
        if (term.Length < 6)
        {
            if (term.Length < 4)
            {
                return Fuzziness.EditDistance(0);
            }
            return Fuzziness.EditDistance(1);
        }
        return Fuzziness.EditDistance(2);
    }

    /// <summary>
    /// Query matching against an exact phrase within the text of a Prototype page.
    /// </summary>
    private static Func<QueryContainerDescriptor<OpensearchDocument>, QueryContainer> BuildDeepSearch(SearchQuery query)
    {
        // Searches the nested TextFragments of each document. IgnoreUnmapped lets indices without
        // that mapping run the query without error. With average score mode, the parent's score is
        // the mean of its matching fragments' scores.
        return sh => sh
            .Nested(n => n
                .Path("TextFragments")
                .IgnoreUnmapped()
                .ScoreMode(NestedScoreMode.Average)
                .Query(q =>
                    q.Bool(nb => nb
                            // Let exact matches rank above phrase (symspell) matches.
                            .Should(should => should.MatchPhrase(mp => mp
                                .Field("TextFragments.Text")
                                .Query(query.Query)
                                .Slop(0) // exact phrase — in order, no gaps
                                .Boost(5)
                                .Name("deep exact")
                            ), should => should.MatchPhrase(mp => mp
                                .Field("TextFragments.Text")
                                .Query(query.Query)
                                .Slop(1) // in order, at most one insertion/omission
                                .Boost(1)
                                .Name("deep slop")
                            ))
                    )
                )
                .InnerHits(i => i
                    .Name(INNER_FRAG_MATCHES)
                    .Size(5) // Gets us across the finish line for larger pages
                    .Sort(s => s.Descending(SortSpecialField.Score))
                    .Source(false)
                    .DocValueFields(f => f
                        .Field(OpensearchDocument.GetFragmentFieldPath("TargetId"))
                        .Field(OpensearchDocument.GetFragmentFieldPath("Type")))
                    .Highlight(h => h
                        .PreTags(HIGHLIGHT_PRE)
                        .PostTags(HIGHLIGHT_POST)
                        .Fields(f => f
                            .Field("TextFragments.Text")
                        )
                        .RequireFieldMatch(true)
                        .NumberOfFragments(1)
                        .Order(HighlighterOrder.Score)))
            );
    }

    /// <summary>
    /// Query matching against an exact phrase within the text of comments and publish notes.
    /// </summary>
    private static Func<QueryContainerDescriptor<OpensearchDocument>, QueryContainer> BuildTextSearch(SearchQuery query)
    {
        // Matches any searched index with a Text field, since there is no _index filter. The slop
        // clause has boost 0, so near phrases still match but only exact phrases raise the score.
        return sh => sh
            .Bool(nb => nb
                    // Let exact matches rank above phrase (symspell) matches.
                    .Should(should => should.MatchPhrase(mp => mp
                        .Field("Text")
                        .Query(query.Query)
                        .Slop(0)
                        .Boost(5)
                        .Name("text exact")
                    ), should => should.MatchPhrase(mp => mp
                        .Field("Text")
                        .Query(query.Query)
                        .Slop(1)
                        .Boost(0)
                        .Name("text slop")
                    ))
            );
    }

    /// <summary>
    /// Query matching against an exact phrase within the subtitle, updated by, and updated on text (as of filesystem 84.0)
    /// </summary>
    private static Func<QueryContainerDescriptor<OpensearchDocument>, QueryContainer> BuildSubtitleSearch(SearchQuery query)
    {
        // Limited to node documents. An exact phrase scores boost 100, against 5 when the words
        // are at most one position apart.
        return sh => sh
            .Bool(b => b
                .Filter(f => f.Term(t => t.Field("_index").Value(NodeDocument.IndexName)))
                .Should(should => should.MatchPhrase(mp => mp
                        .Field("Subtitle")
                        .Query(query.Query)
                        .Slop(0)
                        .Boost(100)
                        .Name("subtitle exact")
                    ),
                    should => should.MatchPhrase(mp => mp
                        .Field("Subtitle")
                        .Query(query.Query)
                        .Slop(1)
                        .Boost(5)
                        .Name("subtitle slop")
                    )
                )
                .MinimumShouldMatch(1)).Name(SUBTITLE_MATCH);
    }

    /// <summary>
    /// Builds the sort and pagination info
    /// </summary>
    private static Func<SortDescriptor<OpensearchDocument>, IPromise<IList<ISort>>> BuildSort(SearchQuery query, bool paginate)
    {
        // For pagination, Id is added as a tiebreaker, so equal scores still have a stable order
        // and the last hit's sort has exactly two values for GetCursor.
        if (query.Sort == SearchSort.Relevance)
        {
            return paginate ? s => s.Descending(SortSpecialField.Score).Ascending(d => d.Id) : s => s.Descending(SortSpecialField.Score);
        }

        // Any sort value other than the four date sorts, reaching past the relevance branch,
        // throws here before a request is built.
        var order = query.Sort switch
        {
            SearchSort.CreatedOnAscending or SearchSort.ModifiedOnAscending => SortOrder.Ascending,
            SearchSort.CreatedOnDescending or SearchSort.ModifiedOnDescending => SortOrder.Descending,
            _ => throw new ArgumentOutOfRangeException($"No sort order for {query.Sort}")
        };

        var field = query.Sort switch
        {
            SearchSort.CreatedOnDescending or SearchSort.CreatedOnAscending => "CreatedOn",
            SearchSort.ModifiedOnDescending or SearchSort.ModifiedOnAscending => "ModifiedOn",
            _ => throw new ArgumentOutOfRangeException($"No sort field for {query.Sort}")
        };

        // The date sort uses the same pattern as relevance: [date, id] when paginating, the date
        // alone otherwise.
        return paginate ? s => s.Field(field, order).Ascending(d => d.Id) : s => s.Field(field, order);
    }

    /// <summary>
    /// Sets the pager data based on the previous cursor (for "after" style pagination)
    /// </summary>
    private static object[] BuildPager(SearchQuery query)
    {
        object[] parameters;
        switch (query.Sort)
        {
            case SearchSort.Relevance:
                // The first value must have the type of the first sort key: a double score for
                // relevance, a long date value for the date sorts. Parse throws on a cursor that
                // doesn't fit.
                parameters = [double.Parse(query.After.sort), query.After.id];
                break;
            default:
                parameters = [long.Parse(query.After.sort), query.After.id];
                break;
        }
        return parameters;
    }

    private static Func<SourceFilterDescriptor<OpensearchDocument>, ISourceFilter> BuildGlobalFields(SearchQuery query)
    {
        // Limits the returned source to the fields the result builders read. TextFragments is
        // excluded because fragment matches come back through inner hits instead.
        var fields = new List<string>
        {
            "TargetIndex",
            "Id",
            "NodeId",
            "Shortcut",
            "FileType",
            "FilesystemId",
            "OrganizationId",
            "StringPath",
            "FileType",
            "CreatedByEmail",
            "ModifiedByEmail",
            "CreatedOn",
            "ModifiedOn",
            "DeletedOn",
            "Name",
            "NodeType",
            "PageType",
            "PackageId",
            "PageName",
            "IssueCode",
            "FeedbackType",
        };
        return s => s.Includes(i => i.Fields(fields.ToArray())).Excludes(e => e.Field("TextFragments")); // heavier fields
    }

    private List<DeepSearchJs> BuildDeepResults(IReadOnlyCollection<IHit<OpensearchDocument>> hits, bool addDebugInfo)
    {
        var listings = new List<DeepSearchJs>();
        // Orders hits by score here, whatever sort the request used.
        var orderedHits = hits.OrderByDescending(h => h.Score);
        foreach (var hit in orderedHits)
        {
            if (hit.Source.DeletedOn.HasValue) // This can happen when the index is behind
            {
                _Logger.LogWarning("Document {index}:{id} was returned in search results but was deleted in cloud",
                    hit.Index, hit.Source.Id);
                continue;
            }
            // A hit that fails to convert is logged and skipped, so one bad document doesn't lose
            // the rest of the page.
            try
            {
                // Documents of any other type add nothing.
                switch (hit.Source)
                {
                    case NodeDocument node:
                        listings.AddRange(GetSlimNodeResult(node, hit, addDebugInfo));
                        break;

                    case PageDocument page:
                        listings.AddRange(GetSlimPageResult(page, hit, addDebugInfo));
                        break;

                    case FeedbackDocument feedback:
                        listings.AddRange(GetSlimFeedbackResult(feedback, hit, addDebugInfo));
                        break;

                    case PublishNoteDocument publishNote:
                        listings.AddRange(GetSlimNoteResult(publishNote, hit, addDebugInfo));
                        break;
                }
            }
            catch (Exception e)
            {
                _Logger.LogError(e, "Failed to build hit");
            }
        }
        return listings;
    }

    private static string GetFullExplanation(Explanation explanation, string explanationString = "")
    {
        // Serialises the whole explanation tree as compact JSON with Newtonsoft.Json.
        return Newtonsoft.Json.JsonConvert.SerializeObject(explanation, Newtonsoft.Json.Formatting.None);
    }

    private List<DeepSearchJs> GetSlimNodeResult(NodeDocument n, IHit<OpensearchDocument> hit, bool addDebugInfo)
    {
        var debugInfo = addDebugInfo ? GetFullExplanation(hit.Explanation) : null;
        // Highlight priority: if the shortcut clause matched, the whole shortcut is wrapped; if
        // the name clause matched, the whole name is wrapped; otherwise the first server fragment
        // is used, or null when there is none.
        var highlight = hit.MatchedQueries.Contains(SHORTCUT_MATCH)
            ? GetHighlightedPhrase(n.Shortcut)
            : hit.MatchedQueries.Contains(NAME_MATCH) ? GetHighlightedPhrase(n.Name) : hit.Highlight.FirstOrDefault().Value?.FirstOrDefault();

        // A shortcut match wins over a subtitle match, and every other hit counts as a name hit.
        // Only project results carry this value.
        var hitType = hit.MatchedQueries.Contains(SHORTCUT_MATCH)
            ? ProjectHitType.Shortcut
            : hit.MatchedQueries.Contains(SUBTITLE_MATCH)
                ? ProjectHitType.Subtitle
                : ProjectHitType.Name;
        switch (n.NodeType)
        {
            case NodeType.Project:
                return
                [
                    new ProjectSearchJs
                    {
                        // Guid.Parse throws for an id that isn't a GUID, and BuildDeepResults
                        // catches that and skips the hit. A missing filesystem id becomes
                        // Guid.Empty.
                        Id = n.Id,
                        Highlight = highlight,
                        Shortcut = n.Shortcut,
                        HitType = hitType,
                        FilesystemId = n.FilesystemId ?? Guid.Empty,
                        NodeId = Guid.Parse(n.Id),
                        Score = hit.Score,
                        DebugInfo = debugInfo,
                        MatchedQueries = addDebugInfo ? hit.MatchedQueries.ToArray() : null
                    }
                ];

            case NodeType.Folder:
                return
                [
                    new FolderSearchJs
                    {
                        Id = n.Id,
                        Highlight = highlight,
                        Shortcut = n.Shortcut,
                        FilesystemId = n.FilesystemId ?? Guid.Empty,
                        NodeId = Guid.Parse(n.Id),
                        Score = hit.Score,
                        DebugInfo = debugInfo,
                        MatchedQueries = addDebugInfo ? hit.MatchedQueries.ToArray() : null
                    }
                ];

            case NodeType.Workspace:
                return
                [
                    new WorkspaceSearchJs
                    {
                        Id = n.Id,
                        Highlight = highlight,
                        Shortcut = n.Shortcut,
                        FilesystemId = n.FilesystemId ?? Guid.Empty,
                        NodeId = Guid.Parse(n.Id),
                        Score = hit.Score,
                        DebugInfo = debugInfo,
                        MatchedQueries = addDebugInfo ? hit.MatchedQueries.ToArray() : null
                    }
                ];
        }

        // Any other node type throws, which BuildDeepResults logs before moving to the next hit.
        throw new NotImplementedException($"Unknown node type {n.NodeType} for node id {n.Id}");
    }

    private static string? GetShortPageId(PageDocument p)
    {
        // Prototype and flow documents have no short id. Form pages and RP files are passed to
        // BaseN.SixCharsFromGuid with 36, with the RP id first mapped to a Guid by IndexUtils. Any
        // other type, including a null PageType, returns the raw id.
        switch (p.PageType)
        {
            case PageType.Prototype:
            case PageType.FlowDocument:
                return null;
            case PageType.ExineFormPage:
                return BaseN.SixCharsFromGuid(Guid.Parse(p.Id), 36);
            case PageType.RpFile:
                return BaseN.SixCharsFromGuid(IndexUtils.RpPageIdToGuid(p.Id), 36);
        }

        return p.Id;
    }

    private List<DeepSearchJs> GetSlimPageResult(PageDocument p, IHit<OpensearchDocument> hit, bool addDebugInfo)
    {
        var listings = new List<DeepSearchJs>();
        try
        {
            // A name result is built when the highlighter marked Name or Name.keyword, or when the
            // name clause matched.
            if (hit.Highlight.TryGetValue("Name", out var highlight) ||
                hit.Highlight.TryGetValue("Name.keyword", out highlight) ||
                hit.MatchedQueries.Contains(NAME_MATCH))
            {
                // If the name clause matched, the whole name is wrapped. Otherwise the first
                // fragment of whichever field comes first in the highlight map is used, or an
                // empty string.
                var result = hit.MatchedQueries.Contains(NAME_MATCH)
                    ? GetHighlightedPhrase(p.Name)
                    : hit.Highlight.FirstOrDefault().Value?.FirstOrDefault() ?? "";
                var debugInfo = addDebugInfo ? GetFullExplanation(hit.Explanation) : null;

                {
                    // FilesystemId.Value throws when the page has none. The catch below then drops
                    // this page's fragment results as well.
                    listings.Add(new PageNameSearchJs
                    {
                        Id = p.Id,
                        Shortcut = p.Shortcut,
                        FilesystemId = p.FilesystemId.Value,
                        Highlight = result,
                        ShortPageId = GetShortPageId(p),
                        Score = hit.Score,
                        DebugInfo = debugInfo,
                        MatchedQueries = addDebugInfo ? hit.MatchedQueries.ToArray() : null
                    });
                }
            }

            // Fragment results come from the nested inner hits, so one page can produce both a
            // name result and fragment results.
            if (hit.InnerHits.TryGetValue(INNER_FRAG_MATCHES, out var innerFragMatches))
            {
                if (p.PageType is PageType.RpFile)
                {
                    // for RP files only the top fragment match is needed
                    var topMatch = innerFragMatches.Hits.Hits.OrderByDescending(h => h.Score).FirstOrDefault();
                    if (topMatch != null)
                    {
                        var slimFragment = GetSlimFragmentResult(p, topMatch, addDebugInfo);
                        if (slimFragment != null)
                            listings.Add(slimFragment);
                        return listings;
                    }
                }

                // Other page types get one result per inner hit, at most the five requested in
                // BuildDeepSearch. A fragment that fails to convert is skipped.
                foreach (var innerHit in innerFragMatches.Hits.Hits)
                {
                    if (innerHit != null)
                    {
                        var slimFragment = GetSlimFragmentResult(p, innerHit, addDebugInfo);
                        if (slimFragment != null)
                            listings.Add(slimFragment);
                    }
                }
            }
        }
        catch (Exception e)
        {
            // Logs the failure and returns whatever results were built before it.
            _Logger.LogError(e, "Failed to build results for page match {id}", p.Id);
        }
        return listings;
    }

    private DeepSearchJs? GetSlimFragmentResult(PageDocument p, IHit<ILazyDocument> f, bool addDebugInfo)
    {
        try
        {
            // First() throws when the fragment has no highlight. The catch then returns null and
            // the caller skips the fragment.
            var highlight = f.Highlight.First().Value.First();

            // Read from the doc value fields requested on the inner hits in BuildDeepSearch.
            var targetId = f.Fields.Value<Guid?>(OpensearchDocument.GetFragmentFieldPath("TargetId"));
            if (p.PageType == null)
            {
                _Logger.LogError("Can't build a page for indeterminate page type. Id {id}", p.Id);
                return null;
            }
            // RP files become RP results with the page name, prototypes become canvas results with
            // the target as object id, and flow documents become document results with the target
            // as text node id. Debug info here is only the explanation's top description, not the
            // full JSON.
            return p.PageType switch
            {
                PageType.RpFile => new RpSearchJs
                {
                    Id = p.Id,
                    FilesystemId = p.FilesystemId.Value,
                    Highlight = highlight,
                    Shortcut = p.Shortcut,
                    PageName = p.Name,
                    Score = f.Score,
                    ShortPageId = GetShortPageId(p),
                    DebugInfo = addDebugInfo ? f.Explanation?.Description : null,
                    MatchedQueries = addDebugInfo ? f.MatchedQueries.ToArray() : null
                },
                PageType.Prototype => new CanvasSearchJs
                {
                    Id = p.Id,
                    FilesystemId = p.FilesystemId.Value,
                    Highlight = highlight,
                    Shortcut = p.Shortcut,
                    ObjectId = targetId?.ToString(),
                    Score = f.Score,
                    DebugInfo = addDebugInfo ? f.Explanation?.Description : null,
                    MatchedQueries = addDebugInfo ? f.MatchedQueries.ToArray() : null
                },
                PageType.FlowDocument => new DocumentSearchJs
                {
                    Id = p.Id,
                    FilesystemId = p.FilesystemId.Value,
                    Highlight = highlight,
                    Shortcut = p.Shortcut,
                    TextNodeId = targetId?.ToString(),
                    Score = f.Score,
                    DebugInfo = addDebugInfo ? f.Explanation?.Description : null,
                    MatchedQueries = addDebugInfo ? f.MatchedQueries.ToArray() : null
                },
                _ => throw new NotImplementedException($"Unknown page type {p.PageType} for node id {p.Id}"),
            };
        }
        catch (Exception e)
        {
            _Logger.LogError(e, "Failed to build result for fragment match");
        }
        return null;
    }

    private static List<CommentSearchJs> GetSlimFeedbackResult(FeedbackDocument f, IHit<OpensearchDocument> hit, bool addDebugInfo)
    {
        var debugInfo = addDebugInfo ? GetFullExplanation(hit.Explanation) : null;
        // The package id is passed to BaseN.SixCharsFromGuid with 36 for the library-package file
        // type and kept as the Guid string otherwise. It is null when absent and is returned as
        // PageId.
        var isQuaratiaPackage = f.FileType == ShortcutType.QuaratiaLibraryPackage;
        var packageId = !f.PackageId.HasValue
            ? null
            : isQuaratiaPackage
                ? BaseN.SixCharsFromGuid(f.PackageId.Value, 36)
                : f.PackageId.ToString();
        string? highlightedText = null;
        // Only a highlight on the Text field is used. Without one, Highlight stays null instead of
        // falling back to another field.
        if (hit.Highlight.TryGetValue("Text", out var highlight))
        {
            highlightedText = highlight.FirstOrDefault();
        }

        return
        [
            new CommentSearchJs
            {
                // FilesystemId.Value throws when it is missing, and BuildDeepResults logs the
                // error and skips the hit.
                Id = f.Id,
                FilesystemId = f.FilesystemId.Value,
                Highlight = highlightedText,
                Shortcut = f.Shortcut,
                PageName = f.PageName,
                IssueCode = f.IssueCode,
                PageId = packageId,
                Score = hit.Score,
                DebugInfo = debugInfo,
                MatchedQueries = addDebugInfo ? hit.MatchedQueries.ToArray() : null
            }
        ];
    }

    private static List<NoteSearchJs> GetSlimNoteResult(PublishNoteDocument p, IHit<OpensearchDocument> hit, bool addDebugInfo)
    {
        var debugInfo = addDebugInfo ? GetFullExplanation(hit.Explanation) : null;
        string? highlightedText = null;
        // As with comments, only the Text highlight counts, so a note matched through another
        // field has a null Highlight.
        if (hit.Highlight.TryGetValue("Text", out var highlight))
        {
            highlightedText = highlight.FirstOrDefault();
        }

        return
        [
            new NoteSearchJs
            {
                Id = p.Id,
                FilesystemId = p.FilesystemId.Value,
                Shortcut = p.Shortcut,
                Highlight = highlightedText,
                Score = hit.Score,
                DebugInfo = debugInfo,
                MatchedQueries = addDebugInfo ? hit.MatchedQueries.ToArray() : null
            }
        ];
    }

    private SearchCursor? GetCursor(IReadOnlyCollection<IHit<OpensearchDocument>> hits)
    {
        // Builds the next-page cursor from the last hit's sort values, which hold two entries only
        // when BuildSort ran with paginate. An empty hit list gives null.
        var lastHit = hits.LastOrDefault();
        if (lastHit != null)
        {
            var sorts = lastHit.Sorts;
            // Any other count is logged and yields null instead of a cursor that BuildPager
            // couldn't parse.
            if (sorts.Count != 2)
            {
                _Logger.LogError("Unknown sort for {index} document: {sortString}",
                    lastHit.Index, string.Join(",", sorts));
                return null;
            }

            // Example: a relevance sort returns [score, id], so sort holds the score text that
            // BuildPager parses back as a double, and id holds the document id.
            var sort = sorts.FirstOrDefault()?.ToString();
            var id = sorts.LastOrDefault()?.ToString();
            if (sort == null || id == null)
            {
                _Logger.LogError("Unknown sort for {index} document: {sortString}",
                    lastHit.Index, string.Join(",", sorts));
                return null;
            }
            return new SearchCursor(sort, id);
        }
        return null;
    }


        /// <summary>
    /// Determines whether deep search is enabled for the given user based on the configured enablement mode.
    /// </summary>
    public bool EnabledForUser(User currentUser)
    {
        // Enabled and Disabled fix the answer for everyone, and FramesOnly also gives false here.
        // Any other mode falls back to the per-user list.
        return Config.DeepSearchMode switch
        {
            DeepSearchMode.Enabled => true,
            DeepSearchMode.Disabled or DeepSearchMode.FramesOnly => false,
            _ => UserFlagEnabled(currentUser)
        };
    }

    private bool UserFlagEnabled(User currentUser)
    {
        // The set is built by this factory under the DeepSearchEnabledUsers key, with a 15-minute
        // TimeSpan passed to LocalCacheService.
        var users = this._LocalCacheService.GetSet("DeepSearchEnabledUsers", () =>
            {
                var hashSet = new HashSet<string>();
                var session = Db.CreateSession();
                // The setting holds comma-separated ids, and each one is trimmed, so "a, b" yields
                // "a" and "b". A missing setting falls back to the empty default.
                var userIdString = Settings.GetValue("DeepSearchEnabledUsers", session, string.Empty);
                var ids = userIdString?.Split(",") ?? [];
                foreach (var id in ids)
                {
                    hashSet.Add(id.Trim());
                }

                return hashSet;
            },
            TimeSpan.FromMinutes(15));

        // Ids are compared as strings, so the setting must use the same format as
        // currentUser.Id.ToString(). A null set counts as disabled.
        return users?.Contains(currentUser.Id.ToString()) ?? false;
    }
}
