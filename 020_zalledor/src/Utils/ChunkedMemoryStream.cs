using System;
using System.Collections.Generic;
using System.IO;

namespace zalledor.Utils
{
    /// <summary>
    /// A seekable in-memory stream kept in fixed-size chunks, so a large upload never needs one
    /// large contiguous buffer.
    /// </summary>
    public class ChunkedMemoryStream : Stream
    {
        private const int ChunkSize = 64 * 1024;
        private readonly List<byte[]> _Chunks = new();
        private long _Length;
        private long _Position;

        public override bool CanRead => true;
        public override bool CanSeek => true;
        public override bool CanWrite => true;
        public override long Length => _Length;

        public override long Position
        {
            get => _Position;
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
                _Position = value;
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var read = 0;
            while (read < count && _Position < _Length)
            {
                var chunk = _Chunks[(int)(_Position / ChunkSize)];
                var inChunk = (int)(_Position % ChunkSize);
                var n = (int)Math.Min(Math.Min(count - read, ChunkSize - inChunk), _Length - _Position);
                Buffer.BlockCopy(chunk, inChunk, buffer, offset + read, n);
                read += n;
                _Position += n;
            }
            return read;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            EnsureCapacity(_Position + count);
            while (count > 0)
            {
                var chunk = _Chunks[(int)(_Position / ChunkSize)];
                var inChunk = (int)(_Position % ChunkSize);
                var n = Math.Min(count, ChunkSize - inChunk);
                Buffer.BlockCopy(buffer, offset, chunk, inChunk, n);
                offset += n;
                count -= n;
                _Position += n;
            }
            _Length = Math.Max(_Length, _Position);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            Position = origin switch
            {
                SeekOrigin.Begin => offset,
                SeekOrigin.Current => _Position + offset,
                _ => _Length + offset
            };
            return _Position;
        }

        public override void SetLength(long value)
        {
            EnsureCapacity(value);
            // Bytes past the new end are cleared so a later growth reads zeros.
            for (var p = value; p < _Length; p++)
            {
                _Chunks[(int)(p / ChunkSize)][p % ChunkSize] = 0;
            }
            _Length = value;
            _Position = Math.Min(_Position, value);
        }

        public byte[] ToArray()
        {
            var result = new byte[_Length];
            for (long copied = 0; copied < _Length; copied += ChunkSize)
            {
                Buffer.BlockCopy(_Chunks[(int)(copied / ChunkSize)], 0, result, (int)copied, (int)Math.Min(ChunkSize, _Length - copied));
            }
            return result;
        }

        public override void Flush()
        {
        }

        private void EnsureCapacity(long length)
        {
            while ((long)_Chunks.Count * ChunkSize < length)
            {
                _Chunks.Add(new byte[ChunkSize]);
            }
        }
    }
}
