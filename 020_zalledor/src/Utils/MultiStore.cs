/*
 * Reads named parts out of one stream laid out as fixed 4096-byte pages, each with a 4-byte
 * preamble, up to 4084 payload bytes and an 8-byte epilogue that either links to the part's next
 * page or marks where the part ends. The constructor reads part 0, which starts at page 0, as the
 * header and turns it into a name-to-item table. GetPart looks a name up in that table and returns
 * a forward-only PartStream over the item's page chain. Every PartStream shares Data but seeks it
 * before reading a page whole into its own buffer.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace zalledor.Utils
{
    public class MultiStore : IDisposable
    {
        /// <summary>
        /// Page p starts at byte p * PAGE_SIZE of Data; for example, page 2 starts at 8192.
        /// </summary>
        private const long PAGE_SIZE = 4096;
        private const long PAGE_PREAMBLE_SIZE = 4;

        private const long PAGE_EPILOGUE_SIZE = 8; //int tag, int location (page or end)

        private const long PAGE_PAYLOAD = PAGE_SIZE - PAGE_PREAMBLE_SIZE - PAGE_EPILOGUE_SIZE; //4084

        /// <summary>
        /// Part id and start page of the header; LoadHeader reads the chain that begins at page 0.
        /// </summary>
        private const int HEADER_ID = 0;

        public const char DEFAULT_SEPARATOR = '/';

        public MultiStore(Stream s)
        {
            Data = s;
            LoadHeader();
        }

        /// <summary>
        /// Passing retainStream as true leaves Data open for the caller.
        /// </summary>
        public void Close(bool retainStream = false)
        {
            if (!retainStream)
                Data.Close();
        }

        public void Dispose()
        {
            Close(false);
            GC.SuppressFinalize(this);
        }

        private void LoadHeader()
        {
            // The header is itself a chained part, and its decoded content must be a dictionary or
            // the cast throws.
            var partStream = new PartStream(HEADER_ID, this, 0);
            var dict = (Dictionary<object, object>)BinaryPersistenceIO.Load(partStream, 96d, false);
            _Header = new MultiStoreHeader();
            _Header.LoadObjectFromDictionary(dict);
        }

        public PartStream GetPart(String name)
        {
            MultiStoreItemInfo info = _Header.GetItem(name);
            // An unknown name returns null, not an exception.
            if (info != null)
                return new PartStream(info.Id, this, info.FirstPage);
            return null;
        }

        public Stream Data { get; }

        /// <summary>
        /// These are the values of the first int in each page epilogue; any other value makes
        /// ReadPage throw.
        /// </summary>
        enum EpilogueTag { NextPage = 1, EndLocation = 2 }

        private MultiStoreHeader _Header;

        public class PartStream : Stream
        {
            private readonly int _PartId;
            private readonly MultiStore _ParentStore;
            private readonly int _StartPage;

            private long _CurrentPage;
            /// <summary>
            /// Byte offset in Data of the next byte to hand out; its remainder modulo PAGE_SIZE is
            /// the read offset inside _ReadBuffer.
            /// </summary>
            private long _CurrentAbsolutePosition;
            private long _CurrentPartPageNumber;
            /// <summary>
            /// Payload bytes on the current page, preamble excluded: 4084 on a linked page and
            /// fewer on the last one.
            /// </summary>
            private long _CurrentPageDataLength;
            private readonly byte[] _ReadBuffer;
            /// <summary>
            /// The page to load when the current one is used up; -1 marks the part's last page.
            /// </summary>
            private int _NextPage;

            /// <summary>
            /// The first page is loaded at once, so a missing start page or a bad epilogue throws
            /// from the constructor.
            /// </summary>
            public PartStream(int partId, MultiStore parentStore, int startPage)
            {
                _PartId = partId;
                _ParentStore = parentStore;
                _StartPage = startPage;
                _CurrentPage = startPage;
                _CurrentAbsolutePosition = 0;
                _ParentStore.Data.Seek(startPage * PAGE_SIZE, SeekOrigin.Begin);
                _ReadBuffer = new byte[PAGE_SIZE];
                _CurrentAbsolutePosition = 0;
                ReadPage(_StartPage);
            }

            private void ReadNextPage()
            {
                _CurrentPartPageNumber++;
                ReadPage(_NextPage);
            }

            private void ReadPage(int page)
            {
                long location = page * PAGE_SIZE;
                if (_ParentStore.Data.Position != location)
                    _ParentStore.Data.Seek(location, SeekOrigin.Begin);

                // A short read, such as a page cut off at the end of Data, counts as missing;
                // pages are never used partially.
                var read = _ParentStore.Data.Read(_ReadBuffer, 0, (int)PAGE_SIZE);
                if (read < PAGE_SIZE)
                    throw new Exception($"Missing Block {page}");

                _CurrentPage = page;
                // The position resets to the first payload byte, just past the preamble.
                _CurrentAbsolutePosition = page * PAGE_SIZE + PAGE_PREAMBLE_SIZE;

                EpilogueTag tag = (EpilogueTag)BitConverter.ToInt32(_ReadBuffer, (int)(PAGE_SIZE - PAGE_EPILOGUE_SIZE));
                int data = BitConverter.ToInt32(_ReadBuffer, (int)(PAGE_SIZE - PAGE_EPILOGUE_SIZE + 4));

                if (tag == EpilogueTag.NextPage)
                {
                    _CurrentPageDataLength = PAGE_PAYLOAD;
                    _NextPage = data;
                }
                else if (tag == EpilogueTag.EndLocation)
                {
                    // On the last page, data is the end offset counted from the page start,
                    // preamble included. The preamble is taken off here because InternalRead adds
                    // it back when it works out what is left.
                    _CurrentPageDataLength = data - PAGE_PREAMBLE_SIZE;
                    _NextPage = -1;
                }
                else
                {
                    throw new Exception($"Malformed Epilogue");
                }
            }

            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => false;

            public override void Flush()
            {
                _ParentStore.Data.Flush();
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                return InternalRead(buffer, offset, count);
            }

            private int InternalRead(byte[] buffer, int offset, int count)
            {
                // This is the offset inside the current page, and right after ReadPage it is 4.
                int mod = (int)(_CurrentAbsolutePosition % PAGE_SIZE);

                // Bytes left on this page. Example: a last page with end offset 104 has a data
                // length of 100, so at mod 4 toRead is 100 - 4 + 4 = 100; once those bytes are
                // consumed, mod is 104 and toRead is 0.
                int toRead = (int)(_CurrentPageDataLength - mod + PAGE_PREAMBLE_SIZE);


                // A request reaching past this page copies the rest and then recurses into the
                // next page for the remainder. On the last page the shorter count is returned, and
                // a read at the very end returns 0, which signals end of stream.
                if (count >= toRead)
                {
                    // A null buffer skips the copy but still advances, so a read with no buffer
                    // skips up to count bytes.
                    if(buffer != null)
                        Array.Copy(_ReadBuffer, mod, buffer, offset, toRead);
                    _CurrentAbsolutePosition += (int)toRead;
                    if (_NextPage < 0)
                        return toRead;
                    // When count equals toRead exactly, the next page is still loaded, and the
                    // recursive call with count 0 returns 0.
                    ReadNextPage();
                    var retVal = toRead + InternalRead(buffer, offset + toRead, count - toRead);
                    return retVal;
                }

                _CurrentAbsolutePosition += count;
                if(buffer != null)
                    Array.Copy(_ReadBuffer, mod, buffer, offset, count);
                return count;
            }

            public override long Length => throw new Exception("The method or operation is not implemented.");

            public override long Position { get => throw new Exception("The method or operation is not implemented."); set => throw new Exception("The method or operation is not implemented."); }

            public override void SetLength(long value)
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                throw new NotImplementedException();
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                throw new NotImplementedException();
            }
        }
    }
}
