/*
 * Supplies System.Text.Json metadata for NodeIndexRequest so it can be serialized and deserialized
 * without reflection over its members. The public property lazily resolves the metadata through
 * Options. Create_NodeIndexRequest builds it: it either reuses a custom converter found in the
 * options or describes how to construct, populate and write the object.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Quaratia.Cloud.Search.Shared.Model
{
    public partial class IndexRequestJsonSerializerContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        public JsonTypeInfo<NodeIndexRequest> NodeIndexRequest
        {
            // The first read resolves the metadata through Options and stores it in the field, so
            // later reads return the cached instance without another lookup.
            get => _NodeIndexRequest ??= (JsonTypeInfo<NodeIndexRequest>)Options.GetTypeInfo(typeof(global::Quaratia.Cloud.Search.Shared.Model.NodeIndexRequest));
        }

        private JsonTypeInfo<NodeIndexRequest> Create_NodeIndexRequest(JsonSerializerOptions options)
        {
            // When the options hold a converter for NodeIndexRequest, its type info is used as is
            // and none of the object metadata below is built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Quaratia.Cloud.Search.Shared.Model.NodeIndexRequest>(options, out JsonTypeInfo<global::Quaratia.Cloud.Search.Shared.Model.NodeIndexRequest> jsonTypeInfo))
            {
                JsonObjectInfoValues<NodeIndexRequest> objectInfo = new JsonObjectInfoValues<global::Quaratia.Cloud.Search.Shared.Model.NodeIndexRequest>()
                {
                    // With ObjectCreator null, deserialization has to gather all values first and
                    // then call the parameterized creator with them.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Quaratia.Cloud.Search.Shared.Model.NodeIndexRequest()
                    {
                        // Each args index must match the position given for that value by
                        // NodeIndexRequestCtorParamInit. RequestType (index 3) and FilesystemId
                        // (index 6) are cast to non-nullable value types, so those two slots must
                        // hold a boxed value, never null.
                        Name = (global::System.String)args[0],
                        Subtitle = (global::System.String)args[1],
                        NodeType = (global::Quaratia.Cloud.Search.Shared.Model.NodeType?)args[2],
                        RequestType = (global::Quaratia.Cloud.Search.Shared.Model.RequestType)args[3],
                        Id = (global::System.String)args[4],
                        OrganizationId = (global::System.Guid?)args[5],
                        FilesystemId = (global::System.Guid)args[6],
                        Shortcut = (global::System.String)args[7],
                        ShortcutId = (global::System.Guid?)args[8],
                        FileType = (global::Quaratia.Cloud.Search.Shared.Model.ShortcutType?)args[9],
                        CreatedOn = (global::System.DateTime?)args[10],
                        CreatedBy = (global::System.Guid?)args[11],
                        CreatedByEmail = (global::System.String)args[12],
                        ModifiedOn = (global::System.DateTime?)args[13],
                        ModifiedBy = (global::System.Guid?)args[14],
                        ModifiedByEmail = (global::System.String)args[15],
                        Status = (global::System.Guid?)args[16],
                        StatusModifiedOn = (global::System.DateTime?)args[17],
                        Assignee = (global::System.Guid?)args[18],
                        AssigneeModifiedOn = (global::System.DateTime?)args[19],
                        DeletedOn = (global::System.DateTime?)args[20]
                    },
                    PropertyMetadataInitializer = _ => NodeIndexRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = NodeIndexRequestCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Quaratia.Cloud.Search.Shared.Model.NodeIndexRequest).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Type.EmptyTypes, modifiers: null),
                    SerializeHandler = NodeIndexRequestSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Quaratia.Cloud.Search.Shared.Model.NodeIndexRequest>(options, objectInfo);
                // Setting the default leaves number handling to whatever the options specify for
                // this type.
                jsonTypeInfo.NumberHandling = default;
            }
            // Both branches tag the result with this context, so the metadata is linked back to
            // the resolver that produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
