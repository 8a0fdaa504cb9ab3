#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable is assigned but never used
#pragma warning disable CS8601 // Possible null reference assignment
#pragma warning disable CS8602 // Possible dereference of a possibly null reference
#pragma warning disable CS8603 // Possible null reference return
#pragma warning disable CS8604 // Possible null reference argument
#pragma warning disable CS8605 // Unboxing a possibly null value
#pragma warning disable CS8618 // Non-nullable variable must contain a non-null value when exiting constructor
#pragma warning disable CS8619 // Nullability of reference types doesn't match
#pragma warning disable CS8620 // Argument cannot be used for parameter due to differences in the nullability of reference types
#pragma warning disable CS8625 // Cannot convert null literal to non-nullable reference type.

namespace JsonContexts
{
    internal sealed partial class AppJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRel.Application.Sessions.SessionExportMetadata> SessionExportMetadata
        {
            get => sessionExportMetadataInfo ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRel.Application.Sessions.SessionExportMetadata>)Options.GetTypeInfo(typeof(global::ZalvaRel.Application.Sessions.SessionExportMetadata));
        }
        
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRel.Application.Sessions.SessionExportMetadata> GetSessionExportMetadataTypeInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryCreateValueInfo<global::ZalvaRel.Application.Sessions.SessionExportMetadata>(options, out var jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::ZalvaRel.Application.Sessions.SessionExportMetadata>(options, new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ZalvaRel.Application.Sessions.SessionExportMetadata>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::ZalvaRel.Application.Sessions.SessionExportMetadata((global::ZalvaRel.Application.Sessions.SessionExportAppInfo)args[0], (global::ZalvaRel.Application.Sessions.SessionExportDeviceInfo)args[1], (global::ZalvaRel.Application.Sessions.SessionExportCreatorInfo)args[2]),
                    PropertyMetadataInitializer = _ => AppJsonContext.CreateSessionExportMetadataProperties(options),
                    ConstructorParameterMetadataInitializer = static () => AppJsonContext.CreateSessionExportMetadataParameters(),
                    SerializeHandler = WriteSessionExportMetadata,
                });
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CreateSessionExportMetadataProperties(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::ZalvaRel.Application.Sessions.SessionExportAppInfo>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRel.Application.Sessions.SessionExportMetadata),
                Converter = null,
                Getter = static obj => ((global::ZalvaRel.Application.Sessions.SessionExportMetadata)obj).App,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::App.Resources.StringTable.ResourceString628()),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::App.Resources.StringTable.ResourceString46(),
                JsonPropertyName = null,
            });
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::ZalvaRel.Application.Sessions.SessionExportDeviceInfo>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRel.Application.Sessions.SessionExportMetadata),
                Converter = null,
                Getter = static obj => ((global::ZalvaRel.Application.Sessions.SessionExportMetadata)obj).Device,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::App.Resources.StringTable.ResourceString628()),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::App.Resources.StringTable.ResourceString47(),
                JsonPropertyName = null,
            });
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::ZalvaRel.Application.Sessions.SessionExportCreatorInfo>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRel.Application.Sessions.SessionExportMetadata),
                Converter = null,
                Getter = static obj => ((global::ZalvaRel.Application.Sessions.SessionExportMetadata)obj).Creator,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::App.Resources.StringTable.ResourceString628()),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::App.Resources.StringTable.ResourceString48(),
                JsonPropertyName = null,
            });
            return properties;
        }
        
        private void WriteSessionExportMetadata(global::System.Text.Json.Utf8JsonWriter writer, global::ZalvaRel.Application.Sessions.SessionExportMetadata? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            
            writer.WriteStartObject();
            writer.WritePropertyName(EncodedName13);
            this.WriteSessionExportAppInfo(writer, value.App);
            writer.WritePropertyName(EncodedName14);
            this.WriteDeviceInfo(writer, value.Device);
            writer.WritePropertyName(EncodedName15);
            this.WriteSessionExportCreatorInfo(writer, value.Creator);
            writer.WriteEndObject();
        }
        
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] CreateSessionExportMetadataParameters()
        {
            return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new()
                {
                    Name = global::App.Resources.StringTable.ResourceString46(),
                    ParameterType = typeof(global::ZalvaRel.Application.Sessions.SessionExportAppInfo),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = null,
                },
                new()
                {
                    Name = global::App.Resources.StringTable.ResourceString47(),
                    ParameterType = typeof(global::ZalvaRel.Application.Sessions.SessionExportDeviceInfo),
                    Position = 1,
                    HasDefaultValue = false,
                    DefaultValue = null,
                },
                new()
                {
                    Name = global::App.Resources.StringTable.ResourceString48(),
                    ParameterType = typeof(global::ZalvaRel.Application.Sessions.SessionExportCreatorInfo),
                    Position = 2,
                    HasDefaultValue = false,
                    DefaultValue = null,
                },
            };
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CreateDeviceInfoProperties(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRel.Application.Sessions.SessionExportDeviceInfo),
                Converter = null,
                Getter = static obj => ((global::ZalvaRel.Application.Sessions.SessionExportDeviceInfo)obj).DeviceName,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::App.Resources.StringTable.ResourceString628()),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::App.Resources.StringTable.ResourceString40(),
                JsonPropertyName = null,
            });
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRel.Application.Sessions.SessionExportDeviceInfo),
                Converter = null,
                Getter = static obj => ((global::ZalvaRel.Application.Sessions.SessionExportDeviceInfo)obj).DeviceId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::App.Resources.StringTable.ResourceString628()),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::App.Resources.StringTable.ResourceString41(),
                JsonPropertyName = null,
            });
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRel.Application.Sessions.SessionExportDeviceInfo),
                Converter = null,
                Getter = static obj => ((global::ZalvaRel.Application.Sessions.SessionExportDeviceInfo)obj).SystemVersion,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::App.Resources.StringTable.ResourceString628()),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::App.Resources.StringTable.ResourceString42(),
                JsonPropertyName = null,
            });
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRel.Application.Sessions.SessionExportDeviceInfo),
                Converter = null,
                Getter = static obj => ((global::ZalvaRel.Application.Sessions.SessionExportDeviceInfo)obj).MemorySize,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::App.Resources.StringTable.ResourceString628()),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::App.Resources.StringTable.ResourceString43(),
                JsonPropertyName = null,
            });
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRel.Application.Sessions.SessionExportDeviceInfo),
                Converter = null,
                Getter = static obj => ((global::ZalvaRel.Application.Sessions.SessionExportDeviceInfo)obj).GpuModel,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::App.Resources.StringTable.ResourceString628()),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::App.Resources.StringTable.ResourceString44(),
                JsonPropertyName = null,
            });
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRel.Application.Sessions.SessionExportDeviceInfo),
                Converter = null,
                Getter = static obj => ((global::ZalvaRel.Application.Sessions.SessionExportDeviceInfo)obj).CpuModel,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::App.Resources.StringTable.ResourceString628()),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::App.Resources.StringTable.ResourceString45(),
                JsonPropertyName = null,
            });
            return properties;
        }
        
        private void WriteDeviceInfo(global::System.Text.Json.Utf8JsonWriter writer, global::ZalvaRel.Application.Sessions.SessionExportDeviceInfo? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            
            writer.WriteStartObject();
            writer.WriteString(EncodedName07, value.DeviceName);
            writer.WriteString(EncodedName08, value.DeviceId);
            writer.WriteString(EncodedName09, value.SystemVersion);
            writer.WriteString(EncodedName10, value.MemorySize);
            writer.WriteString(EncodedName11, value.GpuModel);
            writer.WriteString(EncodedName12, value.CpuModel);
            writer.WriteEndObject();
        }
        
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] CreateDeviceInfoParameters()
        {
            return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new()
                {
                    Name = global::App.Resources.StringTable.ResourceString40(),
                    ParameterType = typeof(string),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = null,
                },
                new()
                {
                    Name = global::App.Resources.StringTable.ResourceString41(),
                    ParameterType = typeof(string),
                    Position = 1,
                    HasDefaultValue = false,
                    DefaultValue = null,
                },
                new()
                {
                    Name = global::App.Resources.StringTable.ResourceString42(),
                    ParameterType = typeof(string),
                    Position = 2,
                    HasDefaultValue = false,
                    DefaultValue = null,
                },
                new()
                {
                    Name = global::App.Resources.StringTable.ResourceString43(),
                    ParameterType = typeof(string),
                    Position = 3,
                    HasDefaultValue = false,
                    DefaultValue = null,
                },
                new()
                {
                    Name = global::App.Resources.StringTable.ResourceString44(),
                    ParameterType = typeof(string),
                    Position = 4,
                    HasDefaultValue = false,
                    DefaultValue = null,
                },
                new()
                {
                    Name = global::App.Resources.StringTable.ResourceString45(),
                    ParameterType = typeof(string),
                    Position = 5,
                    HasDefaultValue = false,
                    DefaultValue = null,
                },
            };
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRel.Desktop.ClientUpdatePolicyPayload> ClientUpdatePolicyPayload
        {
            get => clientUpdatePolicyPayloadInfo ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRel.Desktop.ClientUpdatePolicyPayload>)Options.GetTypeInfo(typeof(global::ZalvaRel.Desktop.ClientUpdatePolicyPayload));
        }
        
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRel.Desktop.ClientUpdatePolicyPayload> GetClientUpdatePolicyPayloadTypeInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryCreateValueInfo<global::ZalvaRel.Desktop.ClientUpdatePolicyPayload>(options, out var jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::ZalvaRel.Desktop.ClientUpdatePolicyPayload>(options, new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ZalvaRel.Desktop.ClientUpdatePolicyPayload>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::ZalvaRel.Desktop.ClientUpdatePolicyPayload
                    {
                        LatestVersion = (string?)args[0],
                        ForceUpdate = (bool)args[1],
                        WeChatGroupQrCodeUrl = (string?)args[2],
                        QqGroup = (string?)args[3]
                    },
                    PropertyMetadataInitializer = _ => AppJsonContext.CreateClientUpdatePolicyPayloadProperties(options),
                    ConstructorParameterMetadataInitializer = static () => AppJsonContext.CreateClientUpdatePolicyPayloadParameters(),
                    SerializeHandler = WriteClientUpdatePolicyPayload,
                });
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CreateClientUpdatePolicyPayloadProperties(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRel.Desktop.ClientUpdatePolicyPayload),
                Converter = null,
                Getter = static obj => ((global::ZalvaRel.Desktop.ClientUpdatePolicyPayload)obj).LatestVersion,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::App.Resources.StringTable.ResourceString628()),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::App.Resources.StringTable.ResourceString49(),
                JsonPropertyName = global::App.Resources.StringTable.ResourceString49(),
            });
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRel.Desktop.ClientUpdatePolicyPayload),
                Converter = null,
                Getter = static obj => ((global::ZalvaRel.Desktop.ClientUpdatePolicyPayload)obj).ForceUpdate,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::App.Resources.StringTable.ResourceString628()),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::App.Resources.StringTable.ResourceString50(),
                JsonPropertyName = global::App.Resources.StringTable.ResourceString50(),
            });
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRel.Desktop.ClientUpdatePolicyPayload),
                Converter = null,
                Getter = static obj => ((global::ZalvaRel.Desktop.ClientUpdatePolicyPayload)obj).WeChatGroupQrCodeUrl,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::App.Resources.StringTable.ResourceString628()),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::App.Resources.StringTable.ResourceString51(),
                JsonPropertyName = global::App.Resources.StringTable.ResourceString51(),
            });
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRel.Desktop.ClientUpdatePolicyPayload),
                Converter = null,
                Getter = static obj => ((global::ZalvaRel.Desktop.ClientUpdatePolicyPayload)obj).QqGroup,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::App.Resources.StringTable.ResourceString628()),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::App.Resources.StringTable.ResourceString52(),
                JsonPropertyName = global::App.Resources.StringTable.ResourceString52(),
            });
            return properties;
        }
        
        private void WriteClientUpdatePolicyPayload(global::System.Text.Json.Utf8JsonWriter writer, global::ZalvaRel.Desktop.ClientUpdatePolicyPayload? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            
            writer.WriteStartObject();
            writer.WriteString(EncodedName16, value.LatestVersion);
            writer.WriteBoolean(EncodedName17, value.ForceUpdate);
            writer.WriteString(EncodedName18, value.WeChatGroupQrCodeUrl);
            writer.WriteString(EncodedName19, value.QqGroup);
            writer.WriteEndObject();
        }
        
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] CreateClientUpdatePolicyPayloadParameters()
        {
            return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new()
                {
                    Name = global::App.Resources.StringTable.ResourceString49(),
                    ParameterType = typeof(string),
                    Position = 0,
                },
                new()
                {
                    Name = global::App.Resources.StringTable.ResourceString50(),
                    ParameterType = typeof(bool),
                    Position = 1,
                },
                new()
                {
                    Name = global::App.Resources.StringTable.ResourceString51(),
                    ParameterType = typeof(string),
                    Position = 2,
                },
                new()
                {
                    Name = global::App.Resources.StringTable.ResourceString52(),
                    ParameterType = typeof(string),
                    Position = 3,
                },
            };
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::JsonContexts.NamedItem> McpKeyCreateRequest
        {
            get => mcpKeyCreateRequestInfo ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::JsonContexts.NamedItem>)Options.GetTypeInfo(typeof(global::JsonContexts.NamedItem));
        }
        
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::JsonContexts.NamedItem> GetMcpKeyCreateRequestTypeInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryCreateValueInfo<global::JsonContexts.NamedItem>(options, out var jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::JsonContexts.NamedItem>(options, new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::JsonContexts.NamedItem>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::JsonContexts.NamedItem((string?)args[0]),
                    PropertyMetadataInitializer = _ => AppJsonContext.CreateNamedItemProperties(options),
                    ConstructorParameterMetadataInitializer = static () => AppJsonContext.CreateNamedItemConstructorParameters(),
                    SerializeHandler = WriteNamedItem,
                });
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
