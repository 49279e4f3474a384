// Stand-in for the desktop application's image references (not in this repository): image bytes
// kept with their file extension and their content hash, as the vector-scene converter (023) stores
// and reads them.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Quaratia.Platform.ObjectPersistanceContext
{
    public partial class HashedImageRef
    {
        public static readonly HashedImageRef EMPTY_IMAGE = new HashedImageRef(new MemoryStream(), ".png");

        /// <summary>Placeholder shown for an image shape that has no data.</summary>
        public static readonly HashedImageRef VECTOR_IMAGE = new HashedImageRef(new MemoryStream(Encoding.UTF8.GetBytes(
            "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"100\" height=\"100\"><rect width=\"100\" height=\"100\" fill=\"#ccc\"/></svg>")), ".svg");

        private readonly byte[] _Bytes;

        public HashedImageRef(Stream stream, string extension, string hash = null, bool takeOwnership = true)
        {
            _Bytes = ReadAll(stream);
            if (takeOwnership)
                stream.Dispose();
            ImageFileExtension = extension;
            ImageHash = hash ?? CreateImageHash(new MemoryStream(_Bytes));
        }

        public string ImageHash { get; }
        public string ImageFileExtension { get; }

        public Stream ImageBinaryStream => new MemoryStream(_Bytes, false);

        public bool IsSvg() => string.Equals(ImageFileExtension, ".svg", StringComparison.OrdinalIgnoreCase);

        public Stream SvgStream() => ImageBinaryStream;

        public bool IsEmpty() => _Bytes.Length == 0;

        /// <summary>SHA-1 of the stream's content, read from its start; the position is put back.</summary>
        public static string CreateImageHash(Stream stream)
        {
            long position = stream.Position;
            stream.Position = 0;
            string hash = Convert.ToHexString(SHA1.HashData(stream));
            stream.Position = position;
            return hash;
        }

        private static byte[] ReadAll(Stream stream)
        {
            if (stream.CanSeek)
                stream.Position = 0;
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            return copy.ToArray();
        }
    }
}

namespace Quaratia.Platform.Controls
{
    public partial struct LayoutAlignmentInfo
    {
        public static readonly LayoutAlignmentInfo Default = new LayoutAlignmentInfo(LayoutAlignment.Center, LayoutAlignment.Center);

        public LayoutAlignmentInfo(LayoutAlignment horizontal, LayoutAlignment vertical)
        {
            Horizontal = horizontal;
            Vertical = vertical;
        }

        public LayoutAlignment Horizontal { get; }
        public LayoutAlignment Vertical { get; }
    }
}
