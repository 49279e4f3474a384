/*
 * Holds the served directory root and the start page file name, which defaults to start.html.
 */
using System.IO;

namespace Quaratia.PreviewServer;

internal class RpFileServerOptions
{
    public DirectoryInfo Directory { get; set; }
    public string StartPage { get; set; } = "start.html";
}
