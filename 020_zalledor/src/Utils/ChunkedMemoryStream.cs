using System.IO;

namespace zalledor.Utils
{
    /// <summary>
    /// The in-memory copy of an upload (an .rp file while it is checked, a SAML certificate).
    /// </summary>
    public class ChunkedMemoryStream : MemoryStream
    {
    }
}
