/*
 * Holds the settings for reaching the search cluster and its message queue and for polling them,
 * with SectionName naming its configuration section. The initializers are the defaults; ClusterUri
 * and the credentials start as null.
 */
namespace ValdeRo.Config;

public class OpensearchConfig
{
    public const string SectionName = "OpensearchConfig";

    public DeepSearchMode DeepSearchMode { get; set; } = DeepSearchMode.AWS;

    public Uri ClusterUri { get; set; }
    public string? QueueUrl { get; set; }

    public bool UseBasicAuth { get; set; } = false;

    public string Username { get; set; }
    public string Password { get; set; }
    public bool DisableDirectStreaming { get; set; } = false;
    public bool DisableCertificateValidation { get; set; } = false;
    public int PollingSeconds { get; set; } = 20;
    public int MaxReceiveMessages { get; set; } = 1;
    public int ReceiveVisibilityTimeout { get; set; } = 30;
    public int UpdateRetries { get; set; } = 3;
    public int NodeBoost { get; set; } = 1;
    public int PageBoost { get; set; } = 1;
}
