/*
 * Cleanup job options in days; DryRunSize defaults to 100 and caps the dry-run search.
 */
namespace Quaratia.Cloud.Search.Shared.Config;
public class CleanupConfig
{
    public const string SectionName = "CleanupConfig";
    public int? MinAgeDays { get; set; }
    public int? MaxAgeDays { get; set; }
    public bool DryRun { get; set; }
    public int DryRunSize { get; set; } = 100;

}
