namespace ValdeRo.Config.Utils.Compression;

public interface ICompression {
    /// <summary>When implemented by a class, defines the operation of decompression algorithms</summary>
    /// <param name="inStream">The read stream you want to decompress</param>
    /// <param name="outStream">The out stream where inStream will be decompressed to</param>
    /// <param name="isStreamOwner">If true when instance is closed the inStream will be closed as well</param>
    void Decompress(Stream inStream, Stream outStream, bool isStreamOwner = false);

    /// <summary>When implemented by a class, defines the operation of compression algorithms</summary>
    /// <param name="inStream">The read stream you want to compress</param>
    /// <param name="outStream">The out stream where inStream will be compressed to</param>
    /// <param name="isStreamOwner">If true when instance is closed the inStream will also be closed</param>
    /// <param name="bufferSize">Compression buffer size</param>
    /// <param name="level">Compression level to be used. Adjust based on your expected latency.</param>
    void Compress(Stream inStream, Stream outStream, bool isStreamOwner = false, int bufferSize = 512, int level = 6);
}
