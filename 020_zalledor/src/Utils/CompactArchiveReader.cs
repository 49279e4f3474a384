using LZ4;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace zalledor.Utils {

    /// <summary>
    /// One level of a compact archive's index: sub-groups by name, and parts by name with the
    /// offset of their item in the data block.
    /// </summary>
    public class CompactGroup {
        public Dictionary<string, CompactGroup> children { get; set; }
        public Dictionary<string, long> parts { get; set; }
    }

    public class ArchiveHeader {
        public CompactGroup root { get; set; }
    }

    /// <summary>
    /// Reads back what CompactArchiveWriter writes: the 2-byte mark, a 2-byte version, the uint32
    /// length of the LZ4-compressed JSON index, then the index itself. The data block starts
    /// right after the index, at 8 + that length.
    /// </summary>
    public static class CompactArchiveReader {

        public static async Task<(ArchiveHeader Header, uint HeaderLength, (byte, byte) Version)> LoadHeader(Stream archive) {
            var preamble = new byte[8];
            await archive.ReadExactlyAsync(preamble, 0, 8);
            if (preamble[0] != CompactArchiveWriter.HEADER_BLOCK[0] || preamble[1] != CompactArchiveWriter.HEADER_BLOCK[1]) {
                throw new InvalidDataException("Not a compact archive.");
            }

            var headerLength = BitConverter.ToUInt32(preamble, 4);
            var compressed = new byte[headerLength];
            await archive.ReadExactlyAsync(compressed, 0, compressed.Length);

            using var decompress = new LZ4Stream(new MemoryStream(compressed), LZ4StreamMode.Decompress);
            using var reader = new JsonTextReader(new StreamReader(decompress));
            var header = new JsonSerializer().Deserialize<ArchiveHeader>(reader)
                         ?? throw new InvalidDataException("The compact archive has no index.");
            header.root ??= new CompactGroup();
            return (header, headerLength, (preamble[2], preamble[3]));
        }
    }
}
