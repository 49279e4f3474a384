using System.IO;
using System.Net;

namespace Quaratia.PreviewServer;

/// <summary>
/// One served directory and the endpoint its listener uses.
/// </summary>
internal class PreviewServerBinding
{
    public DirectoryInfo Directory { get; set; }
    public IPEndPoint Endpoint { get; set; }
    /// <summary>
    /// Set once Kestrel reports the endpoint as bound.
    /// </summary>
    public bool Binded { get; set; }
}
