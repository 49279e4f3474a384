using System.Threading.Tasks;

namespace Quaratia.PreviewServer;

/// <summary>
/// Handed in by the host: writes prototype pages into the served folder on request.
/// </summary>
public interface IPrototypeGenerator
{
    /// <summary>
    /// Whether the page name taken from a request (e.g. "home" for "/home.html") is a page of the
    /// prototype that can be generated.
    /// </summary>
    bool IsValidPrototypePage(string pageName);

    /// <summary>
    /// Writes the page to the given physical file path.
    /// </summary>
    Task GeneratePage(string pageName, string filePath);

    /// <summary>
    /// Short name of the document being previewed, shown by the start page.
    /// </summary>
    string GetCurrentShortFileName();
}
