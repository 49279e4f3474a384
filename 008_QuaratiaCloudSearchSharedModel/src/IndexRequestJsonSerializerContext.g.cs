#pragma warning disable CS0618

namespace Quaratia.Cloud.Search.Shared.Model
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;

    public partial class IndexRequestJsonSerializerContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private void NodeIndexRequestSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Quaratia.Cloud.Search.Shared.Model.NodeIndexRequest value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            {
                string? __value_Name = value.Name;
                if (__value_Name != null)
                {
                    writer.WriteString(PropName_Name, __value_Name);
                }
            }

            {
                string? __value_Subtitle = value.Subtitle;
                if (__value_Subtitle != null)
                {
                    writer.WriteString(PropName_Subtitle, __value_Subtitle);
                }
            }

            {
                global::Quaratia.Cloud.Search.Shared.Model.NodeType? __value_NodeType = value.NodeType;
                if (__value_NodeType != null)
                {
                    writer.WritePropertyName(PropName_NodeType);
                    global::System.Text.Json.JsonSerializer.Serialize(writer, __value_NodeType, NullableNodeType);
                }
            }

            writer.WriteNumber(PropName_Timestamp, value.Timestamp);
            writer.WritePropertyName(PropName_RequestType);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.RequestType, RequestType);
            {
                string __value_Id = value.Id;
                if (__value_Id != null)
                {
                    writer.WriteString(PropName_Id, __value_Id);
                }
            }

            {
                global::System.Guid? __value_OrganizationId = value.OrganizationId;
                if (__value_OrganizationId != null)
                {
                    writer.WritePropertyName(PropName_OrganizationId);
                    global::System.Text.Json.JsonSerializer.Serialize(writer, __value_OrganizationId, NullableGuid);
                }
            }

            writer.WriteString(PropName_FilesystemId, value.FilesystemId);
            {
                string? __value_Shortcut = value.Shortcut;
                if (__value_Shortcut != null)
                {
                    writer.WriteString(PropName_Shortcut, __value_Shortcut);
                }
            }

            {
                global::System.Guid? __value_ShortcutId = value.ShortcutId;
                if (__value_ShortcutId != null)
                {
                    writer.WritePropertyName(PropName_ShortcutId);
                    global::System.Text.Json.JsonSerializer.Serialize(writer, __value_ShortcutId, NullableGuid);
                }
            }

            {
                global::Quaratia.Cloud.Search.Shared.Model.ShortcutType? __value_FileType = value.FileType;
                if (__value_FileType != null)
                {
                    writer.WritePropertyName(PropName_FileType);
                    global::System.Text.Json.JsonSerializer.Serialize(writer, __value_FileType, NullableShortcutType);
                }
            }

            {
                global::System.DateTime? __value_CreatedOn = value.CreatedOn;
                if (__value_CreatedOn != null)
                {
                    writer.WritePropertyName(PropName_CreatedOn);
                    global::System.Text.Json.JsonSerializer.Serialize(writer, __value_CreatedOn, NullableDateTime);
                }
            }

            {
                global::System.Guid? __value_CreatedBy = value.CreatedBy;
                if (__value_CreatedBy != null)
                {
                    writer.WritePropertyName(PropName_CreatedBy);
                    global::System.Text.Json.JsonSerializer.Serialize(writer, __value_CreatedBy, NullableGuid);
                }
            }

            {
                string? __value_CreatedByEmail = value.CreatedByEmail;
                if (__value_CreatedByEmail != null)
                {
                    writer.WriteString(PropName_CreatedByEmail, __value_CreatedByEmail);
                }
            }

            {
                global::System.DateTime? __value_ModifiedOn = value.ModifiedOn;
                if (__value_ModifiedOn != null)
                {
                    writer.WritePropertyName(PropName_ModifiedOn);
                    global::System.Text.Json.JsonSerializer.Serialize(writer, __value_ModifiedOn, NullableDateTime);
                }
            }

            {
                global::System.Guid? __value_ModifiedBy = value.ModifiedBy;
                if (__value_ModifiedBy != null)
                {
                    writer.WritePropertyName(PropName_ModifiedBy);
                    global::System.Text.Json.JsonSerializer.Serialize(writer, __value_ModifiedBy, NullableGuid);
                }
            }

            {
                string? __value_ModifiedByEmail = value.ModifiedByEmail;
                if (__value_ModifiedByEmail != null)
                {
                    writer.WriteString(PropName_ModifiedByEmail, __value_ModifiedByEmail);
                }
            }

            {
                global::System.Guid? __value_Status = value.Status;
                if (__value_Status != null)
                {
                    writer.WritePropertyName(PropName_Status);
                    global::System.Text.Json.JsonSerializer.Serialize(writer, __value_Status, NullableGuid);
                }
            }

            {
                global::System.DateTime? __value_StatusModifiedOn = value.StatusModifiedOn;
                if (__value_StatusModifiedOn != null)
                {
                    writer.WritePropertyName(PropName_StatusModifiedOn);
                    global::System.Text.Json.JsonSerializer.Serialize(writer, __value_StatusModifiedOn, NullableDateTime);
                }
            }

            {
                global::System.Guid? __value_Assignee = value.Assignee;
                if (__value_Assignee != null)
                {
                    writer.WritePropertyName(PropName_Assignee);
                    global::System.Text.Json.JsonSerializer.Serialize(writer, __value_Assignee, NullableGuid);
                }
            }

            {
                global::System.DateTime? __value_AssigneeModifiedOn = value.AssigneeModifiedOn;
                if (__value_AssigneeModifiedOn != null)
                {
                    writer.WritePropertyName(PropName_AssigneeModifiedOn);
                    global::System.Text.Json.JsonSerializer.Serialize(writer, __value_AssigneeModifiedOn, NullableDateTime);
                }
            }

            {
                global::System.DateTime? __value_DeletedOn = value.DeletedOn;
                if (__value_DeletedOn != null)
                {
                    writer.WritePropertyName(PropName_DeletedOn);
                    global::System.Text.Json.JsonSerializer.Serialize(writer, __value_DeletedOn, NullableDateTime);
                }
            }

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] NodeIndexRequestCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Name",
                ParameterType = typeof(global::System.String),
                Position = 0,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Subtitle",
                ParameterType = typeof(global::System.String),
                Position = 1,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "NodeType",
                ParameterType = typeof(global::Quaratia.Cloud.Search.Shared.Model.NodeType?),
                Position = 2,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "RequestType",
                ParameterType = typeof(global::Quaratia.Cloud.Search.Shared.Model.RequestType),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Id",
                ParameterType = typeof(global::System.String),
                Position = 4,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "OrganizationId",
                ParameterType = typeof(global::System.Guid?),
                Position = 5,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "FilesystemId",
                ParameterType = typeof(global::System.Guid),
                Position = 6,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Shortcut",
                ParameterType = typeof(global::System.String),
                Position = 7,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "ShortcutId",
                ParameterType = typeof(global::System.Guid?),
                Position = 8,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "FileType",
                ParameterType = typeof(global::Quaratia.Cloud.Search.Shared.Model.ShortcutType?),
                Position = 9,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "CreatedOn",
                ParameterType = typeof(global::System.DateTime?),
                Position = 10,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "CreatedBy",
                ParameterType = typeof(global::System.Guid?),
                Position = 11,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "CreatedByEmail",
                ParameterType = typeof(global::System.String),
                Position = 12,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "ModifiedOn",
                ParameterType = typeof(global::System.DateTime?),
                Position = 13,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "ModifiedBy",
                ParameterType = typeof(global::System.Guid?),
                Position = 14,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "ModifiedByEmail",
                ParameterType = typeof(global::System.String),
                Position = 15,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Status",
                ParameterType = typeof(global::System.Guid?),
                Position = 16,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "StatusModifiedOn",
                ParameterType = typeof(global::System.DateTime?),
                Position = 17,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Assignee",
                ParameterType = typeof(global::System.Guid?),
                Position = 18,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "AssigneeModifiedOn",
                ParameterType = typeof(global::System.DateTime?),
                Position = 19,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "DeletedOn",
                ParameterType = typeof(global::System.DateTime?),
                Position = 20,
                IsNullable = true,
                IsMemberInitializer = true,
            },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Quaratia.Cloud.Search.Shared.Model.NodeType> NodeType => _NodeType ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Quaratia.Cloud.Search.Shared.Model.NodeType>)Options.GetTypeInfo(typeof(global::Quaratia.Cloud.Search.Shared.Model.NodeType));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Quaratia.Cloud.Search.Shared.Model.NodeType> Create_NodeType(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Quaratia.Cloud.Search.Shared.Model.NodeType>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Quaratia.Cloud.Search.Shared.Model.NodeType> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Quaratia.Cloud.Search.Shared.Model.NodeType>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::Quaratia.Cloud.Search.Shared.Model.NodeType>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Quaratia.Cloud.Search.Shared.Model.NodeType?> NullableNodeType => _NullableNodeType ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Quaratia.Cloud.Search.Shared.Model.NodeType?>)Options.GetTypeInfo(typeof(global::Quaratia.Cloud.Search.Shared.Model.NodeType?));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Quaratia.Cloud.Search.Shared.Model.NodeType?> Create_NullableNodeType(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Quaratia.Cloud.Search.Shared.Model.NodeType?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Quaratia.Cloud.Search.Shared.Model.NodeType?> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = JsonMetadataServices.GetNullableConverter<global::Quaratia.Cloud.Search.Shared.Model.NodeType>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::Quaratia.Cloud.Search.Shared.Model.NodeType?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Quaratia.Cloud.Search.Shared.Model.PageIndexRequest> PageIndexRequest => _PageIndexRequest ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Quaratia.Cloud.Search.Shared.Model.PageIndexRequest>)Options.GetTypeInfo(typeof(global::Quaratia.Cloud.Search.Shared.Model.PageIndexRequest));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Quaratia.Cloud.Search.Shared.Model.PageIndexRequest> Create_PageIndexRequest(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Quaratia.Cloud.Search.Shared.Model.PageIndexRequest>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Quaratia.Cloud.Search.Shared.Model.PageIndexRequest> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Quaratia.Cloud.Search.Shared.Model.PageIndexRequest> objectInfo = new()
                {
                    ObjectWithParameterizedConstructorCreator = new System.Func<object[], global::Quaratia.Cloud.Search.Shared.Model.PageIndexRequest>(args => new global::Quaratia.Cloud.Search.Shared.Model.PageIndexRequest() { Name = (global::System.String)args[0], PageType = (global::Quaratia.Cloud.Search.Shared.Model.PageType?)args[1], TextFragments = (global::Quaratia.Cloud.Search.Shared.Model.TextFragment[])args[2], NodeId = (global::System.Guid?)args[3], RequestType = (global::Quaratia.Cloud.Search.Shared.Model.RequestType)args[4], Id = (global::System.String)args[5], OrganizationId = (global::System.Guid?)args[6], FilesystemId = (global::System.Guid)args[7], Shortcut = (global::System.String)args[8], ShortcutId = (global::System.Guid?)args[9], FileType = (global::Quaratia.Cloud.Search.Shared.Model.ShortcutType?)args[10], CreatedOn = (global::System.DateTime?)args[11], CreatedBy = (global::System.Guid?)args[12], CreatedByEmail = (global::System.String)args[13], ModifiedOn = (global::System.DateTime?)args[14], ModifiedBy = (global::System.Guid?)args[15], ModifiedByEmail = (global::System.String)args[16], Status = (global::System.Guid?)args[17], StatusModifiedOn = (global::System.DateTime?)args[18], Assignee = (global::System.Guid?)args[19], AssigneeModifiedOn = (global::System.DateTime?)args[20], DeletedOn = (global::System.DateTime?)args[21] }),
                    ObjectCreator = null,
                    PropertyMetadataInitializer = _ => PageIndexRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = PageIndexRequestCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Quaratia.Cloud.Search.Shared.Model.PageIndexRequest).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = PageIndexRequestSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
