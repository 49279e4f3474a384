/*
 * Holds a per-artboard revision record and the JSON helpers that write and read Expo models.
 * ExpoRevision keeps a current revision number and a map from each revision number to its UTC
 * time, and stores its two dates as round-trip strings under the ModifiedOn and CreatedOn names.
 * Each public ToJson wrapper hands its model's type to one shared writer that emits indented JSON
 * with type names. Each reader wrapper hands its type to one shared reader that ignores type
 * names. For Project, Artboard and ExpoMaster, that reader also registers the action-setting and
 * platform converters.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using ValdeRo.Model.NH.Expo;
using ValdeRo.Model.NH.Expo.Typings;

namespace ValdeRo.Shared.Models.Expo
{
    /// <summary>
    /// Under a data contract only DataMember members are written, so IsModified and the two
    /// IgnoreDataMember wrappers stay out and the private strings carry the dates.
    /// </summary>
    [DataContract, KnownType(typeof(DateTime))]
    public class ExpoRevision
    {
        [DataMember]
        public Guid ArtboardId { get; set; }

        [DataMember]
        public int CurrentRevisionNumber { get; set; }

        /// <summary>
        /// Keys are revision numbers; UpdateRevisionNumber adds one entry per bump.
        /// </summary>
        [DataMember]
        public Dictionary<int, DateTime> RevisionTimestamp { get; set; }

        /// <summary>
        /// EmitDefaultValue false leaves a null ModifiedOn out of the output instead of writing it
        /// as null.
        /// </summary>
        [DataMember(Name = "ModifiedOn", EmitDefaultValue = false)]
        private string FormattedModifiedOn { get; set; }

        [IgnoreDataMember]
        public DateTime? ModifiedOn
        {
            // A missing or empty string reads back as null; the "o" format with RoundtripKind
            // keeps the Kind, so a UTC value written with a trailing Z reads back as Utc.
            get => string.IsNullOrEmpty(FormattedModifiedOn) ? (DateTime?)null : DateTime.ParseExact(FormattedModifiedOn, "o", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind);
            set => FormattedModifiedOn = value?.ToString("o");
        }

        [DataMember(Name = "CreatedOn")]
        private string FormattedCreatedOn { get; set; }

        [IgnoreDataMember]
        public DateTime CreatedOn
        {
            // Unlike ModifiedOn there is no empty check here; both constructors assign a value, so
            // a constructed instance always has one to parse.
            get => DateTime.ParseExact(FormattedCreatedOn, "o", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind);
            set => FormattedCreatedOn = value.ToString("o");
        }

        public bool IsModified => ModifiedOn.HasValue;

        /// <summary>
        /// Starts at revision 0 with an empty timestamp map, so the first UpdateRevisionNumber
        /// records revision 1.
        /// </summary>
        public ExpoRevision()
        {
            ArtboardId = Guid.Empty;
            CurrentRevisionNumber = 0;
            RevisionTimestamp = new Dictionary<int, DateTime>();
            CreatedOn = DateTime.UtcNow;
            ModifiedOn = null;
        }

        public ExpoRevision(Guid artboardId, int currRevision)
        {
            ArtboardId = artboardId;
            CurrentRevisionNumber = currRevision;
            // Seeds the map with the starting revision so its time is recorded along with later
            // ones.
            RevisionTimestamp = new Dictionary<int, DateTime>
                                {
                                    { currRevision, DateTime.UtcNow }
                                };
            CreatedOn = DateTime.UtcNow;
            ModifiedOn = null;
        }

        /// <summary>
        /// Pre-increments and then records the time: at revision 3 it adds key 4 and returns 4.
        /// Dictionary.Add throws if that number already has an entry, and ModifiedOn is left
        /// untouched.
        /// </summary>
        public int UpdateRevisionNumber()
        {
            RevisionTimestamp.Add(++CurrentRevisionNumber, DateTime.UtcNow);
            return CurrentRevisionNumber;
        }
    }

    /// <summary>
    /// Util extensions for common expo JSON serializations
    /// </summary>
    public static class ExpoJson
    {

        #region Serialization / Deserialization
        private static string ToJson(this Type type, object obj)
        {
            // TypeNameHandling.All writes $type metadata on objects and collections, and the
            // passed type is used as the declared root type.
            var settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.All };
            return JsonConvert.SerializeObject(obj, type, Formatting.Indented, settings);
        }

        private static dynamic GetObjFromJsonStream(this Type type, Stream jsonStream, bool includeSpecialModelConverters = true)
        {
            // Disposing the StreamReader also closes the caller's stream, so the stream cannot be
            // read again afterwards.
            using (var sr = new StreamReader(jsonStream))
            {
                using (var reader = new JsonTextReader(sr))
                {
                    // With None, $type entries in the input do not choose classes; the requested
                    // type and the declared member types decide what gets created.
                    var serializer = new JsonSerializer { TypeNameHandling = TypeNameHandling.None };
                    if (includeSpecialModelConverters)
                    {
                        serializer.Converters.Add(new ActionSettingConverter());
                        serializer.Converters.Add(new PlatformConverter());
                    }

                    // The result is dynamic, so each public wrapper's conversion to its return
                    // type happens at runtime.
                    return serializer.Deserialize(reader, type);
                }
            }
        }

        public static string ToJson(this Project project) =>
                typeof(Project).ToJson(project);

        public static Project ProjectFromJsonStream(this MemoryStream jsonStream) =>
                typeof(Project).GetObjFromJsonStream(jsonStream);

        public static string ToJson(this Artboard artboard) =>
                typeof(Artboard).ToJson(artboard);

        public static Artboard ArtboardFromJsonStream(this MemoryStream jsonStream) =>
                typeof(Artboard).GetObjFromJsonStream(jsonStream);

        public static string ToJson(this Asset asset) =>
                typeof(Asset).ToJson(asset);

        public static string ToJson(this ArtboardAssetManifest assetManifest) =>
            typeof(ArtboardAssetManifest).ToJson(assetManifest);

        /// <summary>
        /// Asset, manifest and revision readers pass false, so the action-setting and platform
        /// converters are not registered for them.
        /// </summary>
        public static Asset AssetFromJsonStream(this MemoryStream jsonStream) =>
                typeof(Asset).GetObjFromJsonStream(jsonStream, false);

        /// <summary>
        /// Takes any Stream, while the other readers take only a MemoryStream.
        /// </summary>
        public static ArtboardAssetManifest AssetManifestfromJsonStream(this Stream s) =>
            typeof(ArtboardAssetManifest).GetObjFromJsonStream(s, false);

        public static string ToJson(this ExpoRevision revision) =>
                typeof(ExpoRevision).ToJson(revision);

        public static ExpoRevision RevisionFromJsonStream(this MemoryStream jsonStream) =>
                typeof(ExpoRevision).GetObjFromJsonStream(jsonStream, false);

        public static string ToJson(this ExpoMaster master) =>
                typeof(ExpoMaster).ToJson(master);

        public static ExpoMaster MastersFromJsonStream(this MemoryStream jsonStream) =>
                typeof(ExpoMaster).GetObjFromJsonStream(jsonStream);
        #endregion
    }
}
