namespace ValdeRo.Shared.Models.Search;

/// <summary>
/// In accordance with JSON REST API standard 1.1, this represents a pagination cursor
/// </summary>
public record SearchCursor(string sort, string id)
{
    /// <summary>
    /// does not work in .net unless it is a lowercased word. this should not be fed to a database
    /// </summary>
    public string sort { get; init; } = sort;
    /// <summary>
    /// Both parts are kept as opaque strings and handed back as given to fetch the next page.
    /// </summary>
    public string id { get; init; } = id;
}
