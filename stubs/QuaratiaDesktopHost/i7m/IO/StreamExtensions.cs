// Stand-in for the desktop application's stream helpers, Quaratia.IO (not in this repository).
using System.IO;

namespace Quaratia.IO
{
    public static partial class StreamExtensions
    {
        /// <summary>Reads the stream from its current position to its end.</summary>
        public static byte[] ToBytes(this Stream stream)
        {
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            return copy.ToArray();
        }
    }
}
