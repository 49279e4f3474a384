using ICSharpCode.SharpZipLib.GZip;
using System.IO;

namespace ValdeRo.Config.Utils.Compression;

public class GzipCompression : ICompression {
    /// <summary>When implemented by a class, compress the read contents from in stream to out stream.</summary>
    /// <param name="inStream">The read stream you want to compress</param>
    /// <param name="outStream">The out stream where inStream will be compressed to</param>
    /// <param name="isStreamOwner">If true when instance is closed the inStream will also be closed</param>
    /// <param name="bufferSize">Compression buffer size</param>
    /// <param name="level">Compression level to be used. Adjust based on your expected latency.</param>
    public void Compress(Stream inStream, Stream outStream, bool isStreamOwner = false, int bufferSize = 512, int level = 6) {
        GZip.Compress(inStream, outStream, isStreamOwner, bufferSize, level);
        // When the caller keeps ownership the output stays open, so it is rewound for reading; an
        // owned stream may already be closed, so its position is not touched.
        if (!isStreamOwner)
            outStream.Position = 0;
    }

    /// <summary>When implemented by a class, decompress the read contents from in stream to out stream.</summary>
    /// <param name="inStream">The read stream you want to decompress</param>
    /// <param name="outStream">The out stream where inStream will be decompressed to</param>
    /// <param name="isStreamOwner">If true when instance is closed the inStream will be closed as well</param>
    public void Decompress(Stream inStream, Stream outStream, bool isStreamOwner = false) {
        // Same rewind rule as Compress; outStream must be seekable when isStreamOwner is false.
        GZip.Decompress(inStream, outStream, isStreamOwner);
        if (!isStreamOwner)
            outStream.Position = 0;
    }
}
