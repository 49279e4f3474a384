/*
 * Builds the source-generated property metadata that System.Text.Json uses to read and write
 * PageIndexRequest. PageIndexRequestPropInit fills a fixed 23-slot array. Slots 0 to 2 describe
 * members declared on PageIndexRequest, slot 3 a member declared on NodeChildIndexRequest, and
 * slots 4 to 22 members declared on IndexRequest; each getter casts the object to the type that
 * declares its member. Every slot is built the same way: the property is described in a
 * JsonPropertyInfoValues record, the record goes with the shared options to
 * JsonMetadataServices.CreatePropertyInfo, and a few results are then marked required or
 * non-nullable. Converters, naming, null handling and number handling are left to the options
 * passed in, so the same array can behave differently under different JsonSerializerOptions.
 */
using System;
using System.Text.Encodings.Web;

namespace Quaratia.Cloud.Search.Shared.Model;

#nullable disable annotations

public partial class IndexRequestJsonSerializerContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{

    /// <summary>
    /// Allocates a fresh array on every call and caches nothing. Its only input is options, which
    /// every CreatePropertyInfo call below receives, so all 23 properties bind to the same
    /// converters, naming policy and ignore rules. The array it returns lists the members of three
    /// declaring types in one flat sequence.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] PageIndexRequestPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        // The length 23 must equal the number of slots filled below. A property added without
        // enlarging the array fails with IndexOutOfRangeException at its assignment, and a slot
        // left unassigned stays null. No entry sets an explicit order, so slot order is also the
        // order in which properties are written.
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[23];

        // A JsonPropertyInfoValues record is only a description. Nothing is bound to the options
        // until CreatePropertyInfo receives it, so changing a field here has no effect until that
        // call.
        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
        {
            // This block of fields repeats in all 23 records; only the type argument,
            // DeclaringType, Getter, Setter, PropertyName and the reflection lookup change. A null
            // Converter, default IgnoreCondition and null NumberHandling defer those choices to
            // options. A null JsonPropertyName means the JSON key comes from PropertyName passed
            // through the options' naming policy. For example, under camelCase "Name" is written
            // as "name", and with no policy it stays "Name".
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Quaratia.Cloud.Search.Shared.Model.PageIndexRequest),
            Converter = null,
            Getter = static obj => ((global::Quaratia.Cloud.Search.Shared.Model.PageIndexRequest)obj).Name,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "Name",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Quaratia.Cloud.Search.Shared.Model.PageIndexRequest).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null)
        };

        // The generic argument must match the record's type argument, and the property type given
        // in the GetProperty lookup must agree with both. The lookup matches on name, instance
        // binding and exact return type, so a rename or a type change that misses it makes the
        // attribute provider come back null. It is built lazily and runs only when something asks
        // for the property's attributes.
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info0);
        // PageType is a nullable enum with no converter in the record. It is written as its
        // underlying number unless the options register a string enum converter. A null value is
        // written as JSON null rather than as the enum's zero value.
        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Quaratia.Cloud.Search.Shared.Model.PageType?>
        {
            // HasJsonInclude and IsExtensionData are both false in every record, so none of these
            // slots collects unknown JSON keys; such keys are not gathered into any property here.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Quaratia.Cloud.Search.Shared.Model.PageIndexRequest),
            Converter = null,
            Getter = static obj => ((global::Quaratia.Cloud.Search.Shared.Model.PageIndexRequest)obj).PageType,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "PageType",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Quaratia.Cloud.Search.Shared.Model.PageIndexRequest).GetProperty("PageType", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::Quaratia.Cloud.Search.Shared.Model.PageType?), global::System.Array.Empty<global::System.Type>(), null)
        };

        // Neither this slot nor slots 0 and 2 is marked required, so a payload may leave out Name,
        // PageType and TextFragments without failing the required-member check.
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Quaratia.Cloud.Search.Shared.Model.PageType?>(options, info1);
        // An array-typed property: the converter for TextFragment[] and for its elements comes
        // from options. A null array is written as JSON null, and an empty array is written as [].
        var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Quaratia.Cloud.Search.Shared.Model.TextFragment[]>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Quaratia.Cloud.Search.Shared.Model.PageIndexRequest),
            Converter = null,
            Getter = static obj => ((global::Quaratia.Cloud.Search.Shared.Model.PageIndexRequest)obj).TextFragments,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "TextFragments",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Quaratia.Cloud.Search.Shared.Model.PageIndexRequest).GetProperty("TextFragments", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::Quaratia.Cloud.Search.Shared.Model.TextFragment[]), global::System.Array.Empty<global::System.Type>(), null)
        };

        // This slot is the last one whose getter casts to PageIndexRequest. From here on the
        // getters cast to the types that declare the remaining members.
        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Quaratia.Cloud.Search.Shared.Model.TextFragment[]>(options, info2);

        // The getter casts to NodeChildIndexRequest, so reading NodeId succeeds only when the
        // serialized object is a NodeChildIndexRequest or derives from it; any other instance
        // throws InvalidCastException at this point. Slots 4 to 22 impose the same requirement for
        // IndexRequest.
        var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Quaratia.Cloud.Search.Shared.Model.NodeChildIndexRequest),
            Converter = null,
            Getter = static obj => ((global::Quaratia.Cloud.Search.Shared.Model.NodeChildIndexRequest)obj).NodeId,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "NodeId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Quaratia.Cloud.Search.Shared.Model.NodeChildIndexRequest).GetProperty("NodeId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Guid?), global::System.Array.Empty<global::System.Type>(), null)
        };

        // A Guid? is written as a Guid string when it has a value and as JSON null otherwise.
        // Under an ignore condition of WhenWritingNull in the options, the key is omitted entirely
        // when the value is null.
        properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid?>(options, info3);
        // Timestamp is the only record whose Setter is null rather than a lambda that throws. This
        // metadata therefore gives deserialization no way to assign it: the value is written out,
        // but nothing here receives it on read.
        var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Int64>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Quaratia.Cloud.Search.Shared.Model.IndexRequest),
            Converter = null,
            Getter = static obj => ((global::Quaratia.Cloud.Search.Shared.Model.IndexRequest)obj).Timestamp,
            Setter = null,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "Timestamp",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Quaratia.Cloud.Search.Shared.Model.IndexRequest).GetProperty("Timestamp", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Int64), global::System.Array.Empty<global::System.Type>(), null)
        };

        // An Int64 is written as a plain JSON number such as 1700000000000. Because NumberHandling
        // defers to options, quoted numbers are read or written only if the options allow them.
        properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Int64>(options, info4);
        // Unlike PageType, RequestType is a non-nullable enum. An instance that never set it
        // writes the enum's zero value, not null.
        var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Quaratia.Cloud.Search.Shared.Model.RequestType>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Quaratia.Cloud.Search.Shared.Model.IndexRequest),
            Converter = null,
            Getter = static obj => ((global::Quaratia.Cloud.Search.Shared.Model.IndexRequest)obj).RequestType,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "RequestType",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Quaratia.Cloud.Search.Shared.Model.IndexRequest).GetProperty("RequestType", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::Quaratia.Cloud.Search.Shared.Model.RequestType), global::System.Array.Empty<global::System.Type>(), null)
        };

        // The required flag is set on the created JsonPropertyInfo after CreatePropertyInfo
        // returns, because the values record has no field for it.
        properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Quaratia.Cloud.Search.Shared.Model.RequestType>(options, info5);
        // Being required makes deserialization throw JsonException when the JSON object has no
        // RequestType key. Only the key's presence is checked, not which enum value it holds.
        properties[5].IsRequired = true;
        // Id is the only string in the array that gets required and nullability flags; Name,
        // Shortcut and the two email strings get none.
        var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Quaratia.Cloud.Search.Shared.Model.IndexRequest),
            Converter = null,
            Getter = static obj => ((global::Quaratia.Cloud.Search.Shared.Model.IndexRequest)obj).Id,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "Id",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Quaratia.Cloud.Search.Shared.Model.IndexRequest).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null)
        };

        // Slot 6 receives three flags after creation, more than any other slot.
        properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info6);
        // The "Id" key must be present in the JSON object, or deserialization fails.
        properties[6].IsRequired = true;
        // Declares that Id is not null when read from the object. Options that turn on
        // nullable-annotation checking then throw on serializing an instance whose Id is null;
        // without that option the flag is not enforced.
        properties[6].IsGetNullable = false;
        // This is the read-side counterpart. With the same checking turned on, a JSON "Id": null
        // is rejected, so Id must be both present and non-null. Without it, only the key's
        // presence is enforced, and "Id": null is accepted.
        properties[6].IsSetNullable = false;

        // OrganizationId is declared on IndexRequest as a Guid?, so the same cast requirement as
        // slot 4 applies.
        var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Quaratia.Cloud.Search.Shared.Model.IndexRequest),
            Converter = null,
            Getter = static obj => ((global::Quaratia.Cloud.Search.Shared.Model.IndexRequest)obj).OrganizationId,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "OrganizationId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Quaratia.Cloud.Search.Shared.Model.IndexRequest).GetProperty("OrganizationId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Guid?), global::System.Array.Empty<global::System.Type>(), null)
        };

        properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid?>(options, info7);
        // Required, but the type stays Guid? and no nullability flag is cleared. The key must
        // appear, yet "OrganizationId": null satisfies the check. Id, by contrast, can also reject
        // null.
        properties[7].IsRequired = true;
        // FilesystemId is a plain Guid, so an instance that never set it writes the all-zero Guid
        // rather than null.
        var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Quaratia.Cloud.Search.Shared.Model.IndexRequest),
            Converter = null,
            Getter = static obj => ((global::Quaratia.Cloud.Search.Shared.Model.IndexRequest)obj).FilesystemId,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "FilesystemId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Quaratia.Cloud.Search.Shared.Model.IndexRequest).GetProperty("FilesystemId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Guid), global::System.Array.Empty<global::System.Type>(), null)
        };

        properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid>(options, info8);
        // Required and non-nullable by type: the key must be present, and a JSON null cannot be
        // converted to Guid. Either omitting the key or sending null fails deserialization with
        // JsonException.
        properties[8].IsRequired = true;
        // Shortcut is a string like Name, with no flags. A missing key passes the required check
        // and leaves the property at whatever value construction gave it.
        var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Quaratia.Cloud.Search.Shared.Model.IndexRequest),
            Converter = null,
            Getter = static obj => ((global::Quaratia.Cloud.Search.Shared.Model.IndexRequest)obj).Shortcut,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "Shortcut",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Quaratia.Cloud.Search.Shared.Model.IndexRequest).GetProperty("Shortcut", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null)
        };

        // Slots 9 to 22 carry no required or nullability flags, so each may be absent from the
        // JSON without failing the required-member check.
        properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info9);
        // ShortcutId is a Guid? on IndexRequest, written as a Guid string or null like slot 3.
        var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Quaratia.Cloud.Search.Shared.Model.IndexRequest),
            Converter = null,
            Getter = static obj => ((global::Quaratia.Cloud.Search.Shared.Model.IndexRequest)obj).ShortcutId,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "ShortcutId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Quaratia.Cloud.Search.Shared.Model.IndexRequest).GetProperty("ShortcutId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Guid?), global::System.Array.Empty<global::System.Type>(), null)
        };

        // Each of these nullable slots follows the options' ignore condition. Under
        // WhenWritingNull a null ShortcutId produces no "ShortcutId" key at all, rather than
        // "ShortcutId": null.
        properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid?>(options, info10);
        // The property is named FileType but typed ShortcutType?. The reflection lookup below must
        // use both exactly as written, since GetProperty matches on name and return type together.
        var info11 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Quaratia.Cloud.Search.Shared.Model.ShortcutType?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Quaratia.Cloud.Search.Shared.Model.IndexRequest),
            Converter = null,
            Getter = static obj => ((global::Quaratia.Cloud.Search.Shared.Model.IndexRequest)obj).FileType,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "FileType",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Quaratia.Cloud.Search.Shared.Model.IndexRequest).GetProperty("FileType", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::Quaratia.Cloud.Search.Shared.Model.ShortcutType?), global::System.Array.Empty<global::System.Type>(), null)
        };

        // As with PageType, this nullable enum is written as a number unless the options supply a
        // string enum converter. A null value writes JSON null.
        properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Quaratia.Cloud.Search.Shared.Model.ShortcutType?>(options, info11);
        // A DateTime? with the default converter is written as ISO 8601 text and keeps its Kind: a
        // UTC value ends in Z, a local value carries an offset, and an unspecified value carries
        // neither.
        var info12 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTime?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Quaratia.Cloud.Search.Shared.Model.IndexRequest),
            Converter = null,
            Getter = static obj => ((global::Quaratia.Cloud.Search.Shared.Model.IndexRequest)obj).CreatedOn,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "CreatedOn",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Quaratia.Cloud.Search.Shared.Model.IndexRequest).GetProperty("CreatedOn", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.DateTime?), global::System.Array.Empty<global::System.Type>(), null)
        };

        // No NumberHandling or converter is set here, so the date format is exactly what the
        // options' DateTime converter produces.
        properties[12] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTime?>(options, info12);
        // CreatedBy holds a Guid?, written as a Guid string or null.
        var info13 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Quaratia.Cloud.Search.Shared.Model.IndexRequest),
            Converter = null,
            Getter = static obj => ((global::Quaratia.Cloud.Search.Shared.Model.IndexRequest)obj).CreatedBy,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "CreatedBy",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Quaratia.Cloud.Search.Shared.Model.IndexRequest).GetProperty("CreatedBy", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Guid?), global::System.Array.Empty<global::System.Type>(), null)
        };

        // Under a camelCase naming policy this key becomes "createdBy"; with no policy it is
        // written as "CreatedBy".
        properties[13] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid?>(options, info13);
        // CreatedByEmail is a plain string with no flags. A null value is written as JSON null, or
        // dropped when the options ignore nulls on write.
        var info14 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Quaratia.Cloud.Search.Shared.Model.IndexRequest),
            Converter = null,
            Getter = static obj => ((global::Quaratia.Cloud.Search.Shared.Model.IndexRequest)obj).CreatedByEmail,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "CreatedByEmail",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Quaratia.Cloud.Search.Shared.Model.IndexRequest).GetProperty("CreatedByEmail", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null)
        };

        properties[14] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info14);
        // ModifiedOn uses the same DateTime? handling as CreatedOn.
        var info15 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTime?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Quaratia.Cloud.Search.Shared.Model.IndexRequest),
            Converter = null,
            Getter = static obj => ((global::Quaratia.Cloud.Search.Shared.Model.IndexRequest)obj).ModifiedOn,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "ModifiedOn",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Quaratia.Cloud.Search.Shared.Model.IndexRequest).GetProperty("ModifiedOn", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.DateTime?), global::System.Array.Empty<global::System.Type>(), null)
        };

        properties[15] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTime?>(options, info15);
        // ModifiedBy mirrors CreatedBy as a Guid?.
        var info16 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Quaratia.Cloud.Search.Shared.Model.IndexRequest),
            Converter = null,
            Getter = static obj => ((global::Quaratia.Cloud.Search.Shared.Model.IndexRequest)obj).ModifiedBy,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "ModifiedBy",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Quaratia.Cloud.Search.Shared.Model.IndexRequest).GetProperty("ModifiedBy", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Guid?), global::System.Array.Empty<global::System.Type>(), null)
        };

        properties[16] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid?>(options, info16);
        // ModifiedByEmail mirrors CreatedByEmail: an optional string with no nullability flags.
        var info17 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Quaratia.Cloud.Search.Shared.Model.IndexRequest),
            Converter = null,
            Getter = static obj => ((global::Quaratia.Cloud.Search.Shared.Model.IndexRequest)obj).ModifiedByEmail,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "ModifiedByEmail",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Quaratia.Cloud.Search.Shared.Model.IndexRequest).GetProperty("ModifiedByEmail", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null)
        };

        // Unlike Id, this string keeps the default nullability, so "ModifiedByEmail": null is
        // accepted even when nullable-annotation checking is on.
        properties[17] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info17);
        // Status is typed Guid?, not an enum, so its JSON form is a Guid string or null, never a
        // number.
        var info18 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Quaratia.Cloud.Search.Shared.Model.IndexRequest),
            Converter = null,
            Getter = static obj => ((global::Quaratia.Cloud.Search.Shared.Model.IndexRequest)obj).Status,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "Status",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Quaratia.Cloud.Search.Shared.Model.IndexRequest).GetProperty("Status", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Guid?), global::System.Array.Empty<global::System.Type>(), null)
        };

        properties[18] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid?>(options, info18);
        // StatusModifiedOn is a DateTime?, handled like the other date slots.
        var info19 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTime?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Quaratia.Cloud.Search.Shared.Model.IndexRequest),
            Converter = null,
            Getter = static obj => ((global::Quaratia.Cloud.Search.Shared.Model.IndexRequest)obj).StatusModifiedOn,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "StatusModifiedOn",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Quaratia.Cloud.Search.Shared.Model.IndexRequest).GetProperty("StatusModifiedOn", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.DateTime?), global::System.Array.Empty<global::System.Type>(), null)
        };

        properties[19] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTime?>(options, info19);
        // Assignee is a Guid?, written as a Guid string or null.
        var info20 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Quaratia.Cloud.Search.Shared.Model.IndexRequest),
            Converter = null,
            Getter = static obj => ((global::Quaratia.Cloud.Search.Shared.Model.IndexRequest)obj).Assignee,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "Assignee",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Quaratia.Cloud.Search.Shared.Model.IndexRequest).GetProperty("Assignee", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Guid?), global::System.Array.Empty<global::System.Type>(), null)
        };

        properties[20] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid?>(options, info20);
        // AssigneeModifiedOn is a DateTime?, handled like the other date slots.
        var info21 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTime?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Quaratia.Cloud.Search.Shared.Model.IndexRequest),
            Converter = null,
            Getter = static obj => ((global::Quaratia.Cloud.Search.Shared.Model.IndexRequest)obj).AssigneeModifiedOn,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "AssigneeModifiedOn",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Quaratia.Cloud.Search.Shared.Model.IndexRequest).GetProperty("AssigneeModifiedOn", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.DateTime?), global::System.Array.Empty<global::System.Type>(), null)
        };

        properties[21] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTime?>(options, info21);
        // DeletedOn is the last member described; like the other date slots it is nullable and
        // optional.
        var info22 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTime?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Quaratia.Cloud.Search.Shared.Model.IndexRequest),
            Converter = null,
            Getter = static obj => ((global::Quaratia.Cloud.Search.Shared.Model.IndexRequest)obj).DeletedOn,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "DeletedOn",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Quaratia.Cloud.Search.Shared.Model.IndexRequest).GetProperty("DeletedOn", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.DateTime?), global::System.Array.Empty<global::System.Type>(), null)
        };

        // This assignment fills index 22, the final slot of the 23-entry array.
        properties[22] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTime?>(options, info22);
        // Every slot has been assigned by this point. The array is returned without any null
        // check, so each index from 0 to 22 must be assigned above.
        return properties;
    }

}
