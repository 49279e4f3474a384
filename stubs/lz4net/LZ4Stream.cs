// Stands in for the lz4net package (namespace LZ4), which is not served here. In Compress mode,
// written bytes are buffered; Flush and Dispose compress what is buffered as one LZ4 block (the
// served K4os.Compression.LZ4 codec) and write it to the inner stream as
// [uint32 original length][uint32 compressed length][compressed bytes], little-endian.
// Decompress mode reads those blocks back in order until the inner stream ends (the reader of
// zalledor's compact archives, CompactArchiveReader, needs it).
// IsolateInnerStream leaves the inner stream open when this stream is disposed.
using System;
using System.Buffers.Binary;
using System.IO;
using K4os.Compression.LZ4;

namespace LZ4
{
    public enum LZ4StreamMode
    {
        Compress,
        Decompress
    }

    [Flags]
    public enum LZ4StreamFlags
    {
        None = 0,
        IsolateInnerStream = 2
    }

    public class LZ4Stream : Stream
    {
        private readonly Stream _Inner;
        private readonly LZ4StreamMode _Mode;
        private readonly bool _LeaveOpen;
        private readonly MemoryStream _Buffer = new MemoryStream();
        private int _ReadPosition;

        public LZ4Stream(Stream innerStream, LZ4StreamMode compressionMode, LZ4StreamFlags compressionFlags = LZ4StreamFlags.None)
        {
            _Inner = innerStream;
            _Mode = compressionMode;
            _LeaveOpen = compressionFlags.HasFlag(LZ4StreamFlags.IsolateInnerStream);
        }

        public override bool CanRead => _Mode == LZ4StreamMode.Decompress;
        public override bool CanSeek => false;
        public override bool CanWrite => _Mode == LZ4StreamMode.Compress;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (!CanWrite) throw new NotSupportedException();
            // Bytes are held in memory until Flush or Dispose, however many are written, so each
            // flush writes one block; lz4net instead writes a block each time its fixed block size
            // fills.
            _Buffer.Write(buffer, offset, count);
        }

        public override void Flush()
        {
            if (CanWrite && _Buffer.Length > 0)
            {
                var source = _Buffer.GetBuffer().AsSpan(0, (int)_Buffer.Length);
                var target = new byte[8 + LZ4Codec.MaximumOutputSize(source.Length)];
                var compressedLength = LZ4Codec.Encode(source, target.AsSpan(8));
                BinaryPrimitives.WriteUInt32LittleEndian(target.AsSpan(0, 4), (uint)source.Length);
                BinaryPrimitives.WriteUInt32LittleEndian(target.AsSpan(4, 4), (uint)compressedLength);
                _Inner.Write(target, 0, 8 + compressedLength);
                _Buffer.SetLength(0);
            }
            _Inner.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (!CanRead) throw new NotSupportedException();
            if (_ReadPosition == _Buffer.Length && !ReadBlock())
            {
                return 0;
            }
            var read = Math.Min(count, (int)_Buffer.Length - _ReadPosition);
            Array.Copy(_Buffer.GetBuffer(), _ReadPosition, buffer, offset, read);
            _ReadPosition += read;
            return read;
        }

        private bool ReadBlock()
        {
            var lengths = new byte[8];
            var got = _Inner.ReadAtLeast(lengths, 8, throwOnEndOfStream: false);
            if (got == 0) return false;
            if (got < 8) throw new EndOfStreamException("Truncated LZ4 block header.");
            var originalLength = (int)BinaryPrimitives.ReadUInt32LittleEndian(lengths.AsSpan(0, 4));
            var compressed = new byte[BinaryPrimitives.ReadUInt32LittleEndian(lengths.AsSpan(4, 4))];
            _Inner.ReadExactly(compressed);
            _Buffer.SetLength(originalLength);
            if (LZ4Codec.Decode(compressed, _Buffer.GetBuffer().AsSpan(0, originalLength)) != originalLength)
            {
                throw new InvalidDataException("Corrupt LZ4 block.");
            }
            _ReadPosition = 0;
            return true;
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Flush();
                if (!_LeaveOpen)
                {
                    _Inner.Dispose();
                }
            }
            base.Dispose(disposing);
        }
    }
}
