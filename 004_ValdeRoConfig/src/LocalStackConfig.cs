namespace ValdeRo.Config;

/// <summary>
/// Configuration structure for the LocalStackHost
/// Currently just defines the Host and Port of LocalStack
/// </summary>
public class LocalStackConfig
{
    /// <summary>
    /// The section required to bind the config
    /// </summary>
    public static string SectionName = "LocalStack";

    /// <summary>
    /// Session and Config default to null, so readers must check them even when UseLocalStack is
    /// true.
    /// </summary>
    public bool UseLocalStack { get; set; } = false;

    /// <summary>
    ///  AWS Session properties
    /// </summary>
    public LocalStackSession? Session { get; set; } = null;

    /// <summary>
    /// Server name and port that we are running LocalStack with
    /// </summary>
    public LocalStackHostConfig? Config { get; set; } = null;
}

/// <summary>
/// AWS Session properties
/// </summary>
public class LocalStackSession()
{
    /// <summary>
    /// AWS Region we are running LocalStack with
    /// </summary>
    public string RegionName { get; set; } = "us-east-1";
}

/// <summary>
/// Server name and port that we are running LocalStack with
/// </summary>
public class LocalStackHostConfig
{
    /// <summary>
    /// Server name that we are running LocalStack with
    /// </summary>
    public string? LocalStackHost { get; set; }

    /// <summary>
    /// Port that we are running LocalStack with
    /// </summary>
    public int EdgePort { get; set; }
}
