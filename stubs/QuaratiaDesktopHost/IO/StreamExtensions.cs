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

        /// <summary>Reads the stream from its current position to its end.</summary>
        public static byte[] ToBytes(this Stream stream)
        {
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            return copy.ToArray();
        }
    }
}
