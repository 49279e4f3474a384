/*
 * Sets up the OpenSearch indices used for search. CreateIndices first registers an index template
 * that analyzes StringPath fields by path hierarchy. It then creates four indices, taking shard
 * counts and refresh settings from IndexBuilderConfig. UpdateIndices later extends the node index
 * mapping in place. Two private helpers share the index-creation logic, and the named variant adds
 * a multi-field Name mapping. Every request checks its response and throws with the debug
 * information on failure, so a failed step stops all the steps after it.
 */
using Quaratia.Cloud.Search.Shared.Model;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using OpenSearch.Client;

namespace Quaratia.Cloud.Search.Setup;

public class IndexBuilder
{
    private const string TEMPLATE_NAME = "cloud-path-template";
    private const string TOKENIZER_NAME = "path_hierarchy_tokenizer";
    private const string ANALYZER_NAME = "path_analyzer";

    private readonly IOpenSearchClient _Client;
    private readonly IOptions<IndexBuilderConfig> _Options;
    private readonly ILogger<IndexBuilder> _Logger;

    private IndexBuilderConfig Config => _Options.Value;

    public IndexBuilder(IOpenSearchClient client, IOptions<IndexBuilderConfig> options, ILogger<IndexBuilder> logger)
    {
        _Client = client;
        _Options = options;
        _Logger = logger;
    }

    /// <summary>
    /// The template is put before any index is created because a template only affects indices
    /// created later whose names match cloud-*. The path_hierarchy tokenizer splits on '/', so a
    /// StringPath value of a/b/c is indexed as a, a/b and a/b/c. The raw keyword subfield keeps the
    /// whole string for exact matching.
    /// </summary>
    public async Task CreateIndices()
    {
        // Create index template for cloud documents
        var templateResponse = await _Client.Indices.PutTemplateAsync(TEMPLATE_NAME, t => t
            .IndexPatterns("cloud-*")
            .Settings(s => s
                .Analysis(a => a
                    .Tokenizers(tz => tz
                        .PathHierarchy(TOKENIZER_NAME, ph => ph
                            .Delimiter('/')
                        )
                    )
                    .Analyzers(an => an
                        .Custom(ANALYZER_NAME, ca => ca
                            .Tokenizer(TOKENIZER_NAME)
                        )
                    )
                )
            )
            .Map(m => m
                .DynamicTemplates(dt => dt
                    .DynamicTemplate("stringpath_template", d => d
                        .MatchMappingType("string")
                        .Match("StringPath")
                        .Mapping(mp => mp
                            .Text(tt => tt
                                .Analyzer(ANALYZER_NAME)
                                .Fields(f => f
                                    .Keyword(k => k
                                        .Name("raw")
                                    )
                                )
                            )
                        )
                    )
                )
            )
        );

        if (!templateResponse.IsValid)
        {
            throw new Exception($"Failed to create index template '{TEMPLATE_NAME}': {templateResponse.DebugInformation}");
        }

        // Node and page indices get the extra Name mapping, while the feedback and note indices
        // use the plain automapped layout.
        await CreateMultiFieldNameIndex<NodeDocument>(NodeDocument.IndexName, Config.NodePrimaryShards, Config.NodeReplicaShards);
        await CreateMultiFieldNameIndex<PageDocument>(PageDocument.IndexName, Config.PagePrimaryShards, Config.PageReplicaShards);
        await CreateIndex<FeedbackDocument>(FeedbackDocument.IndexName, Config.FeedbackPrimaryShards, Config.FeedbackReplicaShards);
        await CreateIndex<PublishNoteDocument>(PublishNoteDocument.IndexName, Config.NotePrimaryShards, Config.NoteReplicaShards);
    }

    /// <summary>
    /// Builds the mapping only from TDoc's properties through AutoMap. Strict makes OpenSearch
    /// reject any document carrying a field that is not in this mapping. Any failed response, such
    /// as one for an index that already exists, throws.
    /// </summary>
    private async Task CreateIndex<TDoc>(string indexName, int primaryCount, int replicaCount)
        where TDoc : OpensearchDocument, IIndexable
    {
        _Logger.LogInformation("Creating index {index}", indexName);
        var response = await _Client.Indices.CreateAsync(indexName, c => c
            .Settings(s => s
                .NumberOfShards(primaryCount)
                .NumberOfReplicas(replicaCount)
                .NumberOfRoutingShards(Config.RoutingShards)
                .RefreshInterval(Config.RefreshIntervalMs)
            )
            .Map<TDoc>(m => m.AutoMap().Dynamic(DynamicMapping.Strict))
        );
        if (!response.IsValid)
        {
            throw new Exception($"Index creation failed for '{indexName}': {response.DebugInformation}");
        }
    }

    /// <summary>
    /// Uses the same settings as CreateIndex, but the Name property declared after AutoMap replaces
    /// the automapped Name field. Offsets are stored for highlighting, the keyword subfield is
    /// lowercased and skips values longer than 256 characters, and the suggestion subfield supports
    /// search-as-you-type prefix queries.
    /// </summary>
    private async Task CreateMultiFieldNameIndex<TDoc>(string indexName, int primaryCount, int replicaCount)
        where TDoc : OpensearchDocument, IIndexable, INamedIndexable
    {
        _Logger.LogInformation("Creating multifield name {index}", indexName);
        var response = await _Client.Indices.CreateAsync(indexName, c => c
            .Settings(s => s
                .NumberOfShards(primaryCount)
                .NumberOfReplicas(replicaCount)
                .NumberOfRoutingShards(Config.RoutingShards)
                .RefreshInterval(Config.RefreshIntervalMs)
            )
            .Map<TDoc>(m =>
                m.AutoMap()
                    .Dynamic(DynamicMapping.Strict)
                    .Properties(props => props
                        .Text(t => t
                            .Name("Name")
                            .IndexOptions(IndexOptions.Offsets)
                            .Fields(fs => fs
                                .Keyword(k => k
                                    .Name("keyword")
                                    .IgnoreAbove(256)
                                    .Normalizer("lowercase")
                                )
                                .SearchAsYouType(s => s.Name("suggestion"))
                            )
                        )
                    )
            )
        );
        if (!response.IsValid)
        {
            throw new Exception($"Index creation failed for '{indexName}': {response.DebugInformation}");
        }
    }

    /// <summary>
    /// Applies mapping additions to indices that already exist, without recreating them or their
    /// data.
    /// </summary>
    public async Task UpdateIndices()
    {
        await AddNodeSubtitle();
    }

    /// <summary>
    /// A put-mapping request adds a field to the existing node mapping. Because that mapping is
    /// Strict, documents with a Subtitle value are accepted only once this field exists.
    /// </summary>
    private async Task AddNodeSubtitle()
    {
        _Logger.LogInformation("Adding node subtitle field");
        var response = await _Client.Indices.PutMappingAsync<NodeDocument>(c => c
            .Index(NodeDocument.IndexName)
            .Properties(props => props
                .Text(t => t.Name("Subtitle").IndexOptions(IndexOptions.Offsets))
            )
        );
        if (!response.IsValid)
        {
            throw new Exception($"Failed to add node subtitle field: {response.DebugInformation}");
        }
        _Logger.LogInformation("Added node subtitle field: {info}", response.DebugInformation);
    }
}
