using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ValdeRo.Constants;

namespace zalledor.Utils
{
    /// <summary>
    /// Reads the binary persistence format into nested dictionaries and lists. Object references,
    /// package ids and binary blobs are read past and returned as null.
    /// </summary>
    public static class BinaryPersistenceIO
    {
        public enum ObjectStreamIds
        {
            KeyedDictionary = 0x1,
            OrderedList = 0x2,
            InternalObjectReference = 0x3,
            BinaryData = 0x4,
            ScalarInteger = 0x5,
            ScalarDouble = 0x6,
            ScalarSingle = 0x7,
            ScalarString = 0x8,
            ObjectRoot = 0x9,
            RootObjectId = 0xF,
            PackageReference = 0x10,
            ScalarGuid = 0x11,
            RootObjectPackageId = 0x12,
            PackageId = 0x13,
            WeakObjectReference = 0x14,
            ExternalObjectReference = 0x15,
            ObjectId = 0x16,
            LegacyTextBlock = 0x17,
            LegacyRichTextBlock = 0x18,
            ScalarBoolean = 0x19,
            PackageContext = 0x1A,
            FileStart = 0x1B,
            FileEnd = 0x1C,
            ScalarLong = 0x1D,

            GuidList = 0x1E,
            StringList = 0x1F,
            /// <summary>
            /// Any equals 0x1F and serves as a bit mask covering every id up to StringList.
            /// </summary>
            Any = StringList,
        }

        const int LOAD_MASK = (int)BinaryPersistenceIO.ObjectStreamIds.Any;

        #region Reader Methods and Members

        public class Reader
        {
            public Reader(Stream data)
            {
                this.Lazy = false;

                this._Reader = new BinaryReader(data);
                this.LegacyDPI = 96.0;
            }

            /// <summary>
            /// The header must be FileStart, then 16 bytes of counts, then an id that is discarded.
            /// A string table and a guid table follow, and only then the content. Any other
            /// sequence throws.
            /// </summary>
            public object Load()
            {
                var id = (ObjectStreamIds)_Reader.ReadInt32();
                if (id != ObjectStreamIds.FileStart)
                {
                    LoadError();
                }

                var head = _Reader.ReadBytes(4);
                var objcount = _Reader.ReadInt32();
                var unknown = _Reader.ReadInt32();
                var packagecount = _Reader.ReadInt32();

                id = (ObjectStreamIds)_Reader.ReadInt32();
                // The first id is read and ignored; only the second is checked.
                id = (ObjectStreamIds)_Reader.ReadInt32();
                if (id != ObjectStreamIds.StringList)
                {
                    LoadError();
                }

                LoadStringList();
                id = (ObjectStreamIds)_Reader.ReadInt32();
                if (id != ObjectStreamIds.GuidList)
                {
                    LoadError();
                }

                LoadGuidList();
                id = (ObjectStreamIds)_Reader.ReadInt32();
                if (id == ObjectStreamIds.PackageContext)
                {
                    return LoadPackageContext();
                }

                return LoadSaveable(id);
            }

            private object LoadPackageContext()
            {
                PackagePersistenceContext context = new PackagePersistenceContext();
                var objectId = Guid.Empty;
                var id = (ObjectStreamIds)_Reader.ReadInt32();
                if (id != ObjectStreamIds.RootObjectId)
                {
                    LoadError();
                }
                objectId = this.ReadGuid();
                id = (ObjectStreamIds)_Reader.ReadInt32();
                if (id != ObjectStreamIds.RootObjectPackageId)
                {
                    LoadError();
                }
                var roootPackageId = ReadGuid();
                // LoadObjects is lazy (yield), so nothing past the root ids is read until
                // SetObjects enumerates it. The reader must stay open until then.
                var objects = LoadObjects(context, objectId);
                context.SetObjects(objects, this.Lazy);
                return context;
            }

            /// <summary>
            /// Yields objects until FileEnd. Reading stops at the first loaded object whose
            /// TypeName is not the design document type, and that object is not returned. Objects
            /// rejected by TypeFilter come back as null and are skipped.
            /// </summary>
            private IEnumerable<Dictionary<object, object>> LoadObjects(PackagePersistenceContext packageContext, Guid rootObjectId)
            {
                var id = (ObjectStreamIds)_Reader.ReadInt32();
                while (id != ObjectStreamIds.FileEnd)
                {
                    var obj = GetObject(packageContext, rootObjectId, out id);

                    // We need to know where we are in the stream, because of the type filter
                    // Our current object may not have been read in fully.....

                    // The guid lists need to be rebuilt if someene save the same object twice,
                    // so we need to do a string compare instead.....annoying
                    if (obj != null && (string)obj["TypeName"] != AxConstants.DesignDocument)
                    {
                        break;
                    }

                    if (obj != null)
                    {
                        yield return obj;
                        
                        // The ObjectRoot may not have been read in if the object was filtered out
                        // In this case fall through...
                        id = (ObjectStreamIds)_Reader.ReadInt32();
                    }

                    // Each object must be followed by another ObjectRoot or by FileEnd.
                    if (id != ObjectStreamIds.ObjectRoot && id != ObjectStreamIds.FileEnd)
                    {
                        LoadError();
                    }
                }
            }

            private Dictionary<object, object> GetObject(PackagePersistenceContext packageContext, Guid rootObjectId, out ObjectStreamIds next)
            {
                var objectId = ReadGuid();
                var typename = ReadString();

                // If the object failed the typename filter test, we need to skip ahead through the data to the next object (or end of file...)
                // However, we don't want to actually load the data.

                if (this.TypeFilter != null && this.TypeFilter(typename) == false)
                {
                    // Skip Over this object...
                    next = (ObjectStreamIds)_Reader.ReadInt32();
                    // The skip scans int by int for the next ObjectRoot or FileEnd id. Data that
                    // happens to contain one of those values ends the skip early.
                    while (next != ObjectStreamIds.ObjectRoot && next != ObjectStreamIds.FileEnd)
                    {
                        next = (ObjectStreamIds)_Reader.ReadInt32();
                    }
                    // No need to do anymore reads on the stream because we read the next object which failed the above test
                    // Note, we already read that next objectids from the above - so return null and NOT do the following readint...
                    // otherwise, we'd hit an assert.
                    return null;
                }

                next = (ObjectStreamIds)_Reader.ReadInt32();
                if (next != ObjectStreamIds.KeyedDictionary)
                {
                    LoadError();
                }
                bool isRoot = objectId == rootObjectId;
                var obj = new Dictionary<object, object>();

                // We need the typename to create our object before saving it into our package manager.
                obj["TypeName"] = typename;
                
                LoadDictionary(obj);
                return obj;
            }


            private void LoadStringList()
            {
                var count = _Reader.ReadInt32();
                // Slot 0 is null (Guid.Empty in the guid table), so an index of 0 in the stream
                // means no value and real entries start at 1.
                this.StringList = new List<string>(count + 1);
                this.StringList.Add(null);
                for (int i = 0; i < count; ++i)
                {
                    var length = _Reader.ReadInt32();
                    var szStr = Encoding.UTF8.GetString(_Reader.ReadBytes(length), 0, length);
                    this.StringList.Add(szStr);
                }
            }

            private void LoadGuidList()
            {
                var count = _Reader.ReadInt32();
                this.GuidList = new List<Guid>(count + 1);
                this.GuidList.Add(Guid.Empty);
                for (int i = 0; i < count; ++i)
                {
                    this.GuidList.Add(new Guid(_Reader.ReadBytes(16)));
                }
            }

            private static void LoadError()
            {
                throw new Exception("This is an invalid document.\n\nPlease contact support@vendor.example");
            }

            private Guid ReadGuid()
            {
                // Indexes into the guid table. An out-of-range index throws
                // ArgumentOutOfRangeException, not the load error.
                return this.GuidList[_Reader.ReadInt32()];
            }

            private string ReadString()
            {
                var index = _Reader.ReadInt32();
                try
                {
                    return StringList[index];
                }
                catch (Exception e)
                {
                    throw new Exception($"Couldn't read string at 0x{index:X}.", e);
                }
            }

            #region Load Saveables
            /// <summary>
            /// <para>Fills the given dictionary directly with the keys and values read from the stream.</para>
            /// <para>This method should not be confused with LoadSaveableDictionaryKey which does not do the same thing.</para>
            /// </summary>
            /// <param name="d"></param>
            private void LoadDictionary(Dictionary<object, object> d)
            {
                var count = _Reader.ReadInt32();
                for (int i = 0; i < count; ++i)
                {
                    var key = LoadSaveableDictionaryKey(out string stringKey);
                    // String keys are stored as their text so callers can look them up by name.
                    // Any other key uses the loaded object itself, which may be null.
                    if (stringKey != null)
                    {
                        d[stringKey] = LoadSaveable();
                    }
                    else
                    {
                        d[key] = LoadSaveable();
                    }
                }
            }

            private object LoadSaveable()
            {
                var id = (ObjectStreamIds)_Reader.ReadInt32();

                return LoadSaveable(id);
            }

            private object LoadSaveable(ObjectStreamIds streamId)
            {
                const ObjectStreamIds kStringList = ObjectStreamIds.StringList;

                switch (streamId)
                {
                    case ObjectStreamIds.ScalarDouble:
                        return LoadScalar(ScalarType.Double);
                    case ObjectStreamIds.ScalarInteger:
                        return LoadScalar(ScalarType.Integer);
                    case ObjectStreamIds.ScalarLong:
                        return LoadScalar(ScalarType.Long);
                    case ObjectStreamIds.ScalarSingle:
                        return LoadScalar(ScalarType.Single);
                    case ObjectStreamIds.ScalarString:
                        return LoadScalar(ScalarType.String);
                    case ObjectStreamIds.ScalarGuid:
                        return LoadScalar(ScalarType.Guid);
                    case ObjectStreamIds.ScalarBoolean:
                        return LoadScalar(ScalarType.Boolean);
                    case ObjectStreamIds.KeyedDictionary:
                        return LoadKeyedDictionary();
                    case ObjectStreamIds.OrderedList:
                        return LoadOrderedList();
                    case ObjectStreamIds.BinaryData:
                        return LoadBinaryData();
                    case ObjectStreamIds.PackageId:
                        var szTypeName = ReadString();
                        var gPackageId = ReadGuid();
                        return null;
                    case ObjectStreamIds.InternalObjectReference:
                    case ObjectStreamIds.WeakObjectReference:
                    case ObjectStreamIds.ExternalObjectReference:
                    case ObjectStreamIds.ObjectId:
                        var gObjectId = ReadGuid();
                        return null;
                    case ObjectStreamIds.PackageReference:
                    case ObjectStreamIds.LegacyTextBlock:
                    case ObjectStreamIds.LegacyRichTextBlock:
                        return null;
                    default:
                        // An id outside the known cases is masked down to its low five bits and
                        // retried. If masking does not change it, the id is invalid.
                        var list = streamId & kStringList;
                        if (list != streamId)
                        {
                            return LoadSaveable(list);
                        }

                        LoadError();
                        return null;
                }
            }

            private object LoadSaveableDictionaryKey(out string stringKey)
            {
                // Key ids are masked the same way before dispatch.
                var id = (ObjectStreamIds)(_Reader.ReadInt32() & LOAD_MASK);
                if (id == ObjectStreamIds.ScalarString)
                {
                    stringKey = ReadString();
                    return stringKey;
                }
                else
                {
                    stringKey = null;
                }

                return LoadSaveable(id);
            }

            private object LoadScalar(ScalarType type)
            {
                switch (type)
                {
                    case ScalarType.Double:
                        return _Reader.ReadDouble();
                    case ScalarType.Integer:
                        return _Reader.ReadInt32();
                    case ScalarType.Long:
                        return _Reader.ReadInt64();
                    case ScalarType.Single:
                        return _Reader.ReadSingle();
                    case ScalarType.String:
                        return ReadString();
                    case ScalarType.Guid:
                        return ReadGuid();
                    case ScalarType.Boolean:
                        return _Reader.ReadBoolean();
                    default:
                        throw new Exception("Unrecognized Scalar type");
                }
            }

            private object LoadBinaryData()
            {
                var size = _Reader.ReadInt32();
                Stream st;
                // Blobs larger than 16,000 bytes are copied in 4 KB chunks, smaller ones are read
                // at once. Either way the data is consumed and null is returned.
                if (size > DATA_SIZE_THRESHOLD)
                {
                    st = new MemoryStream();
                    CopyStream(this._Reader.BaseStream, st, size);
                }
                else
                {
                    st = new MemoryStream(_Reader.ReadBytes(size));
                }

                return null;
            }

            private Dictionary<object, object> LoadKeyedDictionary()
            {
                var d = new Dictionary<object, object>();
                LoadDictionary(d);
                return d;
            }

            private List<object> LoadOrderedList()
            {
                var l = new List<object>();
                var count = _Reader.ReadInt32();
                for (int i = 0; i < count; ++i)
                {
                    l.Add(LoadSaveable());
                }

                return l;
            }
            #endregion

            public enum ScalarType
            {
                String,
                Integer,
                Single,
                Double,
                Guid,
                Boolean,
                Long,
            }

            private readonly BinaryReader _Reader;
            private List<string> StringList { get; set; }
            private List<Guid> GuidList { get; set; }

            private const int DATA_SIZE_THRESHOLD = 16_000;

            public double LegacyDPI { get; set; }
            public bool Lazy { get; set; }

            // When the typename is read in, the filter may abort reading this object.
            // If it does, we fast-forward to the next object and discard the data
            public Func<string, bool> TypeFilter { get; set; }
        }

        #endregion

        /// <summary>
        /// Copies up to numBytes and stops early at end of stream, so a truncated source leaves the
        /// target short without an error.
        /// </summary>
        private static void CopyStream(Stream src, Stream target, int numBytes)
        {
            int bytesLeft = numBytes;
            var buffer = new byte[4096];
            while (bytesLeft > 0)
            {
                var bytesRead = src.Read(buffer, 0, Math.Min(buffer.Length, bytesLeft));
                target.Write(buffer, 0, bytesRead);
                bytesLeft -= bytesRead;
                if (bytesRead == 0)
                {
                    // Premature end of stream
                    break;
                }
            }
        }

        public static object Load(Stream data, double legacyDpi = 96, bool lazy = false)
        {
            // A non-MemoryStream input is buffered fully into memory first and rewound, so the
            // reader always works on a seekable in-memory copy.
            if (!(data is MemoryStream stream))
            {
                stream = new MemoryStream(65536);
                data.CopyTo(stream);
                stream.Seek(0, SeekOrigin.Begin);
            }
            return new Reader(stream) { LegacyDPI = legacyDpi, Lazy = lazy }.Load();
        }
    }
}
