namespace ValdeRo.Config;

/// <summary>
/// Deep search options for listing objects
/// </summary>
public enum DeepSearchMode {
    /// <summary>
    /// Deep search is completely disabled. Search results will be on the current directory only.
    /// </summary>
    Disabled,

    /// <summary>
    /// Deep search is enabled, but no UI indicator is shown.
    /// </summary>
    Silent,

    /// <summary>
    /// Deep search is enabled and the UI option is not shown. The UI will indicate that deep search mode is enabled. 
    /// This setting can be changed back to false in the configuration. 
    /// </summary>
    Flag,

    /// <summary>
    /// Deep search is additionally controllable from the UI - the user can choose to enable/disable deep search mode.
    /// </summary>
    Enabled,

    /// <summary>
    /// Same as Disabled: no search queue or search cluster client is set up.
    /// </summary>
    None = Disabled,

    /// <summary>
    /// Deep search runs on the AWS-hosted search cluster; whether a user gets it follows the per-user flag.
    /// </summary>
    AWS,

    /// <summary>
    /// Search indexing runs, but deep search results are not offered to users.
    /// </summary>
    FramesOnly
}
