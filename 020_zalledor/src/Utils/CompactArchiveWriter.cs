/*
 * Builds the compact archive format. It starts with a four-byte prefix, then a uint length and an
 * LZ4-compressed JSON header that maps a tree of groups to item offsets, then a data block of
 * records that each hold a zero uint, a length uint and the item bytes. Write walks a directory
 * twice: WriteHeader hands out offsets, then WriteData copies the bytes. A shared WriterState
 * carries the running offset and the bundle header sizes from the first pass to the second, and
 * both passes must visit items in the same order. A file named bundle is read as an existing
 * archive and its entries are merged into its directory's group. GetHeader, SaveHeaderToStream and
 * SaveBodyToStream build the same layout from in-memory paths and streams.
 */
using LZ4;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace zalledor.Utils {

    public class CompactArchiveWriter {

        /// <summary>
        /// Mutable state shared by the header pass and the data pass of one Write call; each call
        /// creates a fresh instance.
        /// </summary>
        private class WriterState {

            /// <summary>
            /// Offset, counted from the start of the data block, that the next item record will
            /// receive; WriteItem advances it by ITEM_RESERVED_SPACE plus the item length.
            /// </summary>
            public long CurrentOffset { get; set; }

            /// <summary>
            /// Maps a bundle's full path to the number of bytes to skip in that file before its
            /// records begin; UnpackBundle fills it during the header pass and WriteData reads it
            /// afterwards.
            /// </summary>
            public Dictionary<string, uint> BundleToHeaderLength { get; set; } = new();

        }

        /// <summary>
        /// Bytes that come before each item's content in the data block: a zero uint and a length
        /// uint. For example, items of 10 and 3 bytes get offsets 0 and 18.
        /// </summary>
        public const int ITEM_RESERVED_SPACE = 4 * 2;

        /// <summary>
        /// Write copies only the first two bytes and appends its own version pair, while
        /// SaveHeaderToStream writes all four.
        /// </summary>
        public static readonly byte[] HEADER_BLOCK = { 0xAC, 0xEF, 0x00, 0x00 };

        /// <summary>
        /// Writes the current offset as the value of the property just named, then reserves room
        /// for the record so the next item lands right after it.
        /// </summary>
        private static async Task WriteItem(JsonWriter writer, uint itemLength, WriterState state) {
            await writer.WriteValueAsync(state.CurrentOffset);
            state.CurrentOffset += ITEM_RESERVED_SPACE + itemLength;
        }

        /// <summary>
        /// WriteHeader has to finish before WriteData, because it stores the bundle header sizes
        /// that WriteData uses to skip each bundle's header.
        /// </summary>
        public static async Task Write(DirectoryInfo dir, Stream target, (byte, byte) version) {
            var state = new WriterState();
            target.Write(HEADER_BLOCK, 0, 2);
            target.Write(new[] { version.Item1, version.Item2 }, 0, 2);
            using (var header = new MemoryStream())
            using (var compress = new LZ4Stream(header, LZ4StreamMode.Compress, LZ4StreamFlags.None))
            using (var writer = new JsonTextWriter(new StreamWriter(compress))) {
                await writer.WriteStartObjectAsync();
                await writer.WritePropertyNameAsync("root");
                await WriteHeader(dir, writer, state);
                await writer.WriteEndObjectAsync();
                // The flush pushes buffered JSON through the StreamWriter and the LZ4 stream into
                // header before its length is read.
                await writer.FlushAsync();

                // The stream is rewound so the copy below starts at the first compressed byte
                // rather than at the end.
                header.Seek(0, SeekOrigin.Begin);
                await WriteUInt(target, (uint) header.Length);
                await header.CopyToAsync(target);
            }
            await WriteData(dir, target, state);
        }

        /// <summary>
        /// Only a file named exactly bundle goes to Bundles, so a directory yields at most one.
        /// </summary>
        private static (IReadOnlyList<FileInfo> Files, IReadOnlyList<FileInfo> Bundles, IReadOnlyList<DirectoryInfo> Directories) GetParts(
            DirectoryInfo dir
        ) {
            var directories = dir.GetDirectories();
            var files = new List<FileInfo>();
            var bundles = new List<FileInfo>();
            foreach (var item in dir.GetFiles()) {
                if (item.Name == "bundle") {
                    bundles.Add(item);
                } else {
                    files.Add(item);
                }
            }
            return (files, bundles, directories);
        }
        
        /// <summary>
        /// Emits one group object for a directory: children (subdirectories, then bundle groups),
        /// then parts (bundle items, then loose files). The order of the WriteItem calls here fixes
        /// every offset, so WriteData must copy bytes in this same order.
        /// </summary>
        private static async Task WriteHeader(DirectoryInfo info, JsonWriter writer, WriterState state) {
            await writer.WriteStartObjectAsync();

            var (files, bundles, subDirs) = GetParts(info);

            CompactGroup? bundleRoot = null;
            if (bundles.Any()) {
                // Only the first bundle is unpacked; GetParts never returns more than one.
                bundleRoot = await UnpackBundle(bundles.First(), state);
            }

            // Output child directories first.
            if (subDirs.Count > 0 || (bundleRoot?.children != null && bundleRoot.children.Count > 0)) {
                await writer.WritePropertyNameAsync("children");
                await writer.WriteStartObjectAsync();

                foreach (var subDir in subDirs) {
                    // The true flag escapes the name, so directory and file names containing
                    // quotes or control characters still produce valid JSON.
                    await writer.WritePropertyNameAsync(subDir.Name, true);
                    await WriteHeader(subDir, writer, state);
                }

                if (bundleRoot != null) {
                    await WriteBundleChildren(bundleRoot, writer, state);
                }

                await writer.WriteEndObjectAsync();
            }

            // Output all parts now.
            if (files.Count > 0 || (bundleRoot?.parts != null && bundleRoot.parts.Count > 0)) {
                await writer.WritePropertyNameAsync("parts");
                await writer.WriteStartObjectAsync();

                // Bundle parts come first: WriteData copies the bundle's data block before the
                // loose files, and offsets are handed out in that same order.
                if (bundleRoot != null) {
                    await WriteBundleParts(bundleRoot, writer, state);
                }

                foreach (var file in files) {
                    await writer.WritePropertyNameAsync(file.Name, true);
                    // A loose file's offset depends only on its size; its content is read later,
                    // in WriteData.
                    await WriteItem(writer, (uint) file.Length, state);
                }

                await writer.WriteEndObjectAsync();
            }

            // All done.
            await writer.WriteEndObjectAsync();
        }

        /// <summary>
        /// Reads the bundle's own header and records where its records start. It then rebuilds the
        /// bundle's tree with item lengths instead of offsets, because the merged header needs new
        /// offsets.
        /// </summary>
        private static async Task<CompactGroup> UnpackBundle(FileInfo bundle, WriterState state) {
            await using var archiveStream = File.OpenRead(bundle.FullName);
            var (header, archiveHeaderLength, _) = await CompactArchiveReader.LoadHeader(archiveStream);
            state.BundleToHeaderLength[bundle.FullName] = archiveHeaderLength + ITEM_RESERVED_SPACE;
            // This code treats header length plus ITEM_RESERVED_SPACE as the position where the
            // bundle's data block starts.
            return await UnpackBundle(archiveStream, header.root, (archiveHeaderLength + ITEM_RESERVED_SPACE));
        }

        /// <summary>
        /// Walks the bundle's groups recursively and returns a copy whose parts hold each item's
        /// length; both dictionaries are always created, even when empty.
        /// </summary>
        private static async Task<CompactGroup> UnpackBundle(Stream archiveStream, CompactGroup current, long headerOffset) {
            CompactGroup unpackedGroup = new CompactGroup() {
                parts = new Dictionary<string, long>(),
                children = new Dictionary<string, CompactGroup>()
            };
            if (current.children != null && current.children.Count > 0) {
                foreach (var(key,group) in current.children) {
                    unpackedGroup.children[key] =
                        await UnpackBundle(archiveStream, group, headerOffset);
                }
            }
            if (current.parts != null && current.parts.Count > 0) {
                foreach (var (item,offset) in current.parts) {
                    // The offset is relative to the bundle's data block, and the extra 4 skips the
                    // zero uint so the read lands on the length uint. For example, a header length
                    // of 100 gives headerOffset 108, and an item at offset 18 has its length at
                    // byte 130.
                    archiveStream.Seek(headerOffset + offset + 4, SeekOrigin.Begin);
                    // A buffer per call, as requests running at once unpack their archives side by side.
                    var buffer = new byte[4];
                    await archiveStream.ReadExactlyAsync(buffer, 0, 4);
                    // BitConverter uses the machine's byte order, the same order WriteUInt uses
                    // when writing.
                    var length = BitConverter.ToUInt32(buffer);
                    // From here on, parts holds lengths, not offsets.
                    unpackedGroup.parts[item] = length;
                }
            }
            return unpackedGroup;
        }


        /// <summary>
        /// Writes each bundle child as a named group. WriteHeader calls it inside an already opened
        /// children object.
        /// </summary>
        private static async Task WriteBundleChildren(CompactGroup unpackedBundle, JsonWriter writer, WriterState state) {
            if (unpackedBundle.children != null && unpackedBundle.children.Count > 0) {
                foreach (var (childName, sub) in unpackedBundle.children) {
                    await writer.WritePropertyNameAsync(childName, true);
                    await WriteBundle(sub, writer, state);
                }
            }
        }

        /// <summary>
        /// Hands out merged-archive offsets to the bundle's items, sized by the lengths read in
        /// UnpackBundle.
        /// </summary>
        private static async Task WriteBundleParts(CompactGroup unpackedBundle, JsonWriter writer, WriterState state) {
            if (unpackedBundle.parts != null && unpackedBundle.parts.Count > 0) {
                foreach (var (itemName, len) in unpackedBundle.parts) {
                    await writer.WritePropertyNameAsync(itemName, true);
                    await WriteItem(writer, (uint) len, state);
                }
            }
        }

        /// <summary>
        /// Same layout as WriteHeader, but for a group taken from a bundle. UnpackBundle always
        /// fills both dictionaries, so Count is read without a null check.
        /// </summary>
        private static async Task WriteBundle(CompactGroup unpackedBundle, JsonWriter writer, WriterState state) {
            await writer.WriteStartObjectAsync();

            if (unpackedBundle.children.Count > 0) {
                await writer.WritePropertyNameAsync("children");
                await writer.WriteStartObjectAsync();
                await WriteBundleChildren(unpackedBundle, writer, state);
                await writer.WriteEndObjectAsync();
            }

            if (unpackedBundle.parts.Count > 0) {
                await writer.WritePropertyNameAsync("parts");
                await writer.WriteStartObjectAsync();
                await WriteBundleParts(unpackedBundle, writer, state);
                await writer.WriteEndObjectAsync();
            }

            await writer.WriteEndObjectAsync();
        }

        /// <summary>
        /// Second pass: it copies subdirectories depth-first, then each bundle's records unchanged,
        /// then each loose file as a new record.
        /// </summary>
        private static async Task WriteData(DirectoryInfo info, Stream target, WriterState state) {
            var (files, bundles, subDirs) = GetParts(info);
            if (subDirs.Count > 0 || bundles.Count > 0) {
                foreach (var sub in subDirs) {
                    await WriteData(sub, target, state);
                }

                foreach (var bundle in bundles) {
                    var bundleName = bundle.FullName;
                    await using var bundleStream = File.OpenRead(bundleName);
                    // Skips the bundle's prefix and header so only its records are appended; the
                    // key has to have been stored by UnpackBundle during WriteHeader.
                    bundleStream.Seek(state.BundleToHeaderLength[bundleName], SeekOrigin.Begin);
                    await bundleStream.CopyToAsync(target);
                }
            }
            if (files.Count > 0) {
                foreach (var file in files) {
                    // A zero uint, then the length, filling the ITEM_RESERVED_SPACE that WriteItem
                    // counted.
                    await WriteUInt(target, 0);
                    await WriteUInt(target, (uint) file.Length);
                    using var stream = file.OpenRead();
                    await stream.CopyToAsync(target);
                }
            }
        }

        /// <summary>
        /// Appends one record; the length uint uses src.Length, so the copied bytes match it only
        /// when src is at position 0.
        /// </summary>
        public static async Task CopyStreamToDataBlock(Stream src, Stream dataBlock) {
            await WriteUInt(dataBlock, 0);
            await WriteUInt(dataBlock, (uint) src.Length);
            await src.CopyToAsync(dataBlock);
        }


        /// <summary>
        /// Builds a header tree from slash-separated paths with offsets supplied by the caller; for
        /// example, a/b/c.txt becomes root.children[a].children[b].parts[c.txt].
        /// </summary>
        public static ArchiveHeader GetHeader(IEnumerable<(string path, long offset)> items) {
            var root = new CompactGroup();
            foreach (var (key, offset) in items) {
                var splitKey = key.Split('/');
                StoreKey(root, splitKey, 0, offset);
            }
            return new ArchiveHeader {
                root = root
            };
        }

        /// <summary>
        /// Recurses one path segment per call and creates groups and dictionaries as needed. The
        /// last segment goes into parts through Add, so a repeated full path throws
        /// ArgumentException.
        /// </summary>
        public static void StoreKey(CompactGroup group, string[] key, int currentIndex, long offset) {
            if (key.Length == currentIndex + 1) {
                var item = group.parts ??= new();
                item.Add(key[currentIndex], offset);
            } else {
                var currentKeyPart = key[currentIndex];
                var children = group.children ??= new();
                CompactGroup? subGroup = null;
                if (children.TryGetValue(currentKeyPart, out var potential)) {
                    subGroup = potential;
                }
                if (subGroup == null) {
                    subGroup = new();
                    group.children.Add(currentKeyPart, subGroup);
                }
                StoreKey(subGroup, key, currentIndex + 1, offset);
            }
        }

        /// <summary>
        /// Writes all four HEADER_BLOCK bytes, then the compressed JSON header with a uint length
        /// in front, the same shape as the start of Write.
        /// </summary>
        public static async Task SaveHeaderToStream(Stream target, ArchiveHeader archiveHeader) {
            await target.WriteAsync(HEADER_BLOCK, 0, 4);
            using var tempStream = new MemoryStream();
            // IsolateInnerStream keeps tempStream open when compress is disposed.
            using (var compress = new LZ4Stream(tempStream, LZ4StreamMode.Compress, LZ4StreamFlags.IsolateInnerStream))
            // MUST set leaveOpen to true or bad things happen in file copy
            using (var writer = new StreamWriter(compress, leaveOpen: true))
            using (var jsWriter = new JsonTextWriter(writer)) {

                await jsWriter.Object(async () => {
                    await jsWriter.WritePropertyNameAsync("root");
                    await SaveGroup(archiveHeader.root, jsWriter);    
                });
                await jsWriter.FlushAsync();
                // Both flushes run before tempStream.Length is read, so the length written covers
                // all the compressed bytes.
                await compress.FlushAsync();

                tempStream.Seek(0, SeekOrigin.Begin);
                await WriteUInt(target, (uint) tempStream.Length);
                await tempStream.CopyToAsync(target);
            }
        }

        /// <summary>
        /// Appends one record per stream, rewinding each one first, so the length uint and the
        /// copied bytes both cover the whole stream. Offsets given to GetHeader must advance by
        /// ITEM_RESERVED_SPACE plus length, in this same order.
        /// </summary>
        public static async Task SaveBodyToStream(Stream target, IEnumerable<Stream> items) {
            foreach (var item in items) {
                await WriteUInt(target, 0);
                await WriteUInt(target, (uint) item.Length);
                item.Seek(0, SeekOrigin.Begin);
                await item.CopyToAsync(target);
            }
        }

        private static async Task SaveGroup(CompactGroup group, JsonWriter writer) {
            await using var obj = await writer.TrapObject();
            if (group.children != null) {
                var liveGroups = group.children!;
                if (liveGroups.Any()) {
                    await writer.WritePropertyNameAsync("children");
                    await writer.Object(async () => {
                        foreach (var pair in liveGroups) {
                            await writer.WritePropertyNameAsync(pair.Key, true);
                            await SaveGroup(pair.Value,  writer);
                        }
                    });
                }
            }

            // Unlike children, parts is written even when it is empty, as long as it is not null.
            if (group.parts != null) {
                await writer.WritePropertyNameAsync("parts");
                await writer.Object(async () => {
                    foreach (var pair in group.parts) {
                        await writer.WritePropertyNameAsync(pair.Key, true);
                        await writer.WriteValueAsync(pair.Value);
                    }
                });
            }
        }

        /// <summary>
        /// Writes four bytes in the machine's byte order, as BitConverter produces them; the reader
        /// side here also uses BitConverter.
        /// </summary>
        public static Task WriteUInt(Stream target, uint value) {
            var bytes = BitConverter.GetBytes(value);
            return target.WriteAsync(bytes, 0, 4);
        }
    }

}
