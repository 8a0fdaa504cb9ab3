/*
 * Supplies System.Text.Json metadata and a direct writer for two export types: a six-member metric
 * record and a larger upload request. For the metric record, CreatePropertyInfos describes its
 * read-only properties, CreateParameterInfos describes constructor parameters with the same names
 * and positions, and WriteMetricDescriptor writes an instance straight to a Utf8JsonWriter in that
 * same member order. For the upload request, CreateObjectInfo builds type info around a
 * 21-argument constructor delegate. The SavedSessionUploadRequest property resolves that info
 * through the context options once and caches it.
 */
namespace JsonContexts;

internal sealed partial class AppJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    /// <summary>
    /// Builds one JsonPropertyInfo per MetricKey member (Id, Key, GroupLevel1, GroupLevel2,
    /// DisplayName, Unit), each from a JsonPropertyInfoValues record passed to
    /// JsonMetadataServices.CreatePropertyInfo with the caller's options. The JSON name of each
    /// entry comes from the string table and is reused for the matching constructor parameter in
    /// CreateParameterInfos.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CreatePropertyInfos(global::System.Text.Json.JsonSerializerOptions options)
    {
        // Six slots, one per member. The index order here, 0 for Id through 5 for Unit, mirrors
        // the Position values in CreateParameterInfos and the write order in
        // WriteMetricDescriptor, so adding a member means touching all three.
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];
        // Id is the only numeric member, so it is typed as int. The other five entries use string.
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int> info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::SessionExport.MetricKey),
            Converter = null,
            Getter = static obj => ((global::SessionExport.MetricKey)obj).Id,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::App.Resources.StringTable.ResourceString628()),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = global::App.Resources.StringTable.ResourceString54(),
            JsonPropertyName = null
        };
        // CreatePropertyInfo binds the descriptor to these options, so the same MetricKey type can
        // end up with different property infos under different option sets.
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info0);
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::SessionExport.MetricKey),
            Converter = null,
            Getter = static obj => ((global::SessionExport.MetricKey)obj).Key,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::App.Resources.StringTable.ResourceString628()),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = global::App.Resources.StringTable.ResourceString55(),
            JsonPropertyName = null
        };
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::SessionExport.MetricKey),
            Converter = null,
            Getter = static obj => ((global::SessionExport.MetricKey)obj).GroupLevel1,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::App.Resources.StringTable.ResourceString628()),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = global::App.Resources.StringTable.ResourceString102(),
            JsonPropertyName = null
        };
        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::SessionExport.MetricKey),
            Converter = null,
            Getter = static obj => ((global::SessionExport.MetricKey)obj).GroupLevel2,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::App.Resources.StringTable.ResourceString628()),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = global::App.Resources.StringTable.ResourceString103(),
            JsonPropertyName = null
        };
        properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::SessionExport.MetricKey),
            Converter = null,
            Getter = static obj => ((global::SessionExport.MetricKey)obj).DisplayName,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::App.Resources.StringTable.ResourceString628()),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = global::App.Resources.StringTable.ResourceString34(),
            JsonPropertyName = null
        };
        properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info4);
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::SessionExport.MetricKey),
            Converter = null,
            Getter = static obj => ((global::SessionExport.MetricKey)obj).Unit,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::App.Resources.StringTable.ResourceString628()),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = global::App.Resources.StringTable.ResourceString60(),
            JsonPropertyName = null
        };
        properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info5);

        return properties;
    }

    /// <summary>
    /// Writes a MetricKey without going through the property metadata, emitting one JSON object
    /// whose members follow the same order as the properties array.
    /// </summary>
    private void WriteMetricDescriptor(global::System.Text.Json.Utf8JsonWriter writer, global::SessionExport.MetricKey? value)
    {
        // A null reference becomes a JSON null literal rather than an empty object, and the method
        // returns before any StartObject is written, so the writer's nesting stays balanced.
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        // Id goes out as a JSON number. The five string members follow, and Utf8JsonWriter writes
        // a null string as JSON null, so a missing Unit still produces its member.
        writer.WriteNumber(encodedId, value.Id);
        writer.WriteString(encodedKey, value.Key);
        writer.WriteString(EncodedName69, value.GroupLevel1);
        writer.WriteString(EncodedName70, value.GroupLevel2);
        writer.WriteString(encodedDisplayName, value.DisplayName);
        writer.WriteString(encodedUnit, value.Unit);
        // Every StartObject here is paired with this EndObject. Returning early between them would
        // leave the writer inside an open object.
        writer.WriteEndObject();
    }

    /// <summary>
    /// Describes the six MetricKey constructor parameters. Their names are the same string-table
    /// entries used as property names, and System.Text.Json uses those names to match incoming JSON
    /// members to constructor arguments.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] CreateParameterInfos()
    {
        return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // Parameter 0 shares its name with property 0, and Position must equal the
                // argument's index in the constructor call. For example, Unit is at Position 5 and
                // is the sixth argument.
                Name = global::App.Resources.StringTable.ResourceString54(),
                ParameterType = typeof(int),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = default(int)!
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = global::App.Resources.StringTable.ResourceString55(),
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = default(string)!
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = global::App.Resources.StringTable.ResourceString102(),
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = default(string)!
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = global::App.Resources.StringTable.ResourceString103(),
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = default(string)!
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = global::App.Resources.StringTable.ResourceString34(),
                ParameterType = typeof(string),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = default(string)!
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = global::App.Resources.StringTable.ResourceString60(),
                ParameterType = typeof(string),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = default(string)!
            }
        };
    }

    /// <summary>
    /// Exposes the upload request's type info. The first get resolves it through
    /// Options.GetTypeInfo, and later gets return the cached value from reportRowTypeInfo.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SessionExport.SessionUploadRequest> SavedSessionUploadRequest
    {
        // The ??= assignment leaves the field unchanged once it is non-null. Only the first
        // access, or accesses that race it, asks the options to resolve the type.
        get => reportRowTypeInfo ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SessionExport.SessionUploadRequest>)Options.GetTypeInfo(typeof(global::SessionExport.SessionUploadRequest));
    }

    /// <summary>
    /// Returns upload-request type info, building object metadata only when TryCreateValueInfo
    /// produces none.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SessionExport.SessionUploadRequest> CreateObjectInfo(global::System.Text.Json.JsonSerializerOptions options)
    {
        global::System.Text.Json.JsonSerializerOptions optionsLocal = options;
        // When this call succeeds, its jsonTypeInfo is used as is and the object metadata below is
        // skipped. Either way, execution reaches the OriginatingResolver assignment.
        if (!TryCreateValueInfo<global::SessionExport.SessionUploadRequest>(optionsLocal, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SessionExport.SessionUploadRequest> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SessionExport.SessionUploadRequest> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SessionExport.SessionUploadRequest>
            {
                // No parameterless creator is supplied, so deserialization has to build the object
                // through the parameterized constructor below.
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::SessionExport.SessionUploadRequest((string)args[0], (string)args[1], (string)args[2], (string)args[3], (string)args[4], (string)args[5], (string)args[6], (string)args[7], (string)args[8], (double)args[9], (int)args[10], (double?)args[11], (double?)args[12], (double?)args[13], (double?)args[14], (global::System.DateTimeOffset)args[15], (global::System.Collections.Generic.IReadOnlyList<global::SessionExport.MetricKey>)args[16], (global::System.Collections.Generic.IReadOnlyList<global::SessionExport.MetricSnapshot>)args[17], (global::System.Collections.Generic.IReadOnlyList<global::SessionExport.FrameTimeSample>)args[18], (global::JsonContexts.MetricSet)args[19], (global::ZalvaRel.Application.Sessions.SessionExportMetadata)args[20]),
                PropertyMetadataInitializer = _ => CreatePropertyInfos2(optionsLocal),
                ConstructorParameterMetadataInitializer = CreateConstructorParameters,
                SerializeHandler = WriteCaptureReport
            };
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::SessionExport.SessionUploadRequest>(optionsLocal, objectInfo);
            // Resets number handling to the default, so no per-type number handling is applied to
            // the upload request.
            jsonTypeInfo.NumberHandling = default;
        }

        // Records this context as the resolver that produced the info. This applies to both
        // branches, including info that came from TryCreateValueInfo.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
