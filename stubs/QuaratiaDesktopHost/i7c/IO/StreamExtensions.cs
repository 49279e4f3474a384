// Stand-in for the desktop application's stream helpers, Quaratia.IO (not in this repository).
using System.IO;
using System.IO.Compression;

namespace Quaratia.IO
{
    public static partial class StreamExtensions
    {
        /// <summary>
        /// Wraps a writable stream so that what is written to it is gzip-compressed; disposing the
        /// wrapper disposes the stream.
        /// </summary>
        public static Stream Gzip(this Stream stream)
        {
            return new GZipStream(stream, CompressionMode.Compress);
        }
    }
}
