namespace ValdeRo.Config;

/// <summary>
/// Option for the Content-Disposition HTTP response header.
/// </summary>
public enum ContentDisposition {
    /// <summary>
    /// Indicates that the content should be displayed inside the web page. This is the default behavior if no Content-Disposition header is specified.
    /// </summary>
    Inline, 

    /// <summary>
    /// Indicates that the content should be downloaded as a file and prompt the user with a download dialog.
    /// </summary>
    Attachment
}
