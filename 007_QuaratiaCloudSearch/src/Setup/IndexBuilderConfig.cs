/*
 * Holds the shard, replica, routing-shard and refresh settings that IndexBuilder reads through
 * IOptions, with SectionName naming the configuration section; each default applies when the
 * configuration leaves that value out.
 */
namespace Quaratia.Cloud.Search.Setup;

public class IndexBuilderConfig
{
    public const string SectionName = "IndexBuilderConfig";
    public int NodePrimaryShards { get; set; } = 1;
    public int NodeReplicaShards { get; set; } = 1;
    public int PagePrimaryShards { get; set; } = 2;
    public int PageReplicaShards { get; set; } = 1;
    public int FeedbackPrimaryShards { get; set; } = 1;
    public int FeedbackReplicaShards { get; set; } = 1;
    public int NotePrimaryShards { get; set; } = 1;
    public int NoteReplicaShards { get; set; } = 1;
    public int RoutingShards { get; set; } = 32;
    public int RefreshIntervalMs { get; set; } = 30000;
}
