/*
 * Supplies System.Text.Json contract metadata and direct writers for API key records, metric sets
 * and single metrics, plus property and constructor metadata for a named item. Each public
 * property resolves its JsonTypeInfo once through Options.GetTypeInfo and keeps it in a field.
 * When TryCreateValueInfo yields nothing, each Create...Info method builds the metadata from three
 * pieces that must agree on member order: a property list, a constructor parameter list and a
 * Write... method. Instances are built through a parameterized constructor, and every property
 * setter here throws if called. The writers emit members in the property-list order and pass
 * nullable members to JsonSerializer with matching metadata.
 */
namespace JsonContexts
{
    internal sealed partial class AppJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::JsonContexts.ApiKeyRecord> McpKeyResponse
        {
            // Resolves ApiKeyRecord metadata on the first read and stores it in
            // exportEventTypeInfo, so later reads return the stored instance without another
            // lookup. The cast relies on GetTypeInfo returning metadata of the exact generic type
            // requested through typeof(ApiKeyRecord).
            get => exportEventTypeInfo ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::JsonContexts.ApiKeyRecord>)Options.GetTypeInfo(typeof(global::JsonContexts.ApiKeyRecord));
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::JsonContexts.ApiKeyRecord[]> McpKeyResponseArray
        {
            // Follows the same lazy pattern for ApiKeyRecord[]. The array metadata lives in its
            // own field, exportEventArrayTypeInfo, so reading this property fills only that field
            // and leaves the single-record field unset.
            get => exportEventArrayTypeInfo ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::JsonContexts.ApiKeyRecord[]>)Options.GetTypeInfo(typeof(global::JsonContexts.ApiKeyRecord[]));
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::JsonContexts.MetricSet> PerformanceOverview
        {
            // Lazily resolves and stores MetricSet metadata in exportSnapshotTypeInfo. The first
            // read pays for the lookup and later reads reuse the result.
            get => exportSnapshotTypeInfo ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::JsonContexts.MetricSet>)Options.GetTypeInfo(typeof(global::JsonContexts.MetricSet));
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::JsonContexts.Metric> PerformanceOverviewMetric
        {
            // Lazily resolves and stores Metric metadata in performanceMetricInfo. The pattern is
            // the same as for the other properties.
            get => performanceMetricInfo ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::JsonContexts.Metric>)Options.GetTypeInfo(typeof(global::JsonContexts.Metric));
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRel.Desktop.ProductEventsBatchUpload> ProductEventsBatchUpload
        {
            // Lazily resolves metadata for a type from the ZalvaRel.Desktop namespace and caches
            // it in productEventsBatchUploadInfo. The type's shape is not described in this class.
            get => productEventsBatchUploadInfo ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRel.Desktop.ProductEventsBatchUpload>)Options.GetTypeInfo(typeof(global::ZalvaRel.Desktop.ProductEventsBatchUpload));
        }

        /// <summary>
        /// Builds the one-entry property list for NamedItem, which exposes Name for reading only.
        /// Options is passed through so each JsonPropertyInfo is bound to the same
        /// JsonSerializerOptions as the type metadata that uses it.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CreateNamedItemProperties(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The length must equal the number of descriptors filled in below. Adding a member
            // without raising it makes the next index assignment throw IndexOutOfRangeException.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];

            // The generic argument must be the type the Getter returns, because the getter and
            // setter delegates are typed by it.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                // Describes a public, non-virtual property. Converter and NumberHandling are left
                // null, so those rules come from options. The setter throws
                // InvalidOperationException, so Name is expected to be filled through the
                // constructor parameter declared in CreateNamedItemConstructorParameters.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::JsonContexts.NamedItem),
                Converter = null,
                Getter = static obj => ((global::JsonContexts.NamedItem)obj).Name,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::App.Resources.StringTable.ResourceString628()),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::App.Resources.StringTable.ResourceString53(),
                JsonPropertyName = null
            };
            // CreatePropertyInfo turns the value bag into a JsonPropertyInfo tied to these
            // options.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            return properties;
        }

        /// <summary>
        /// Writes a NamedItem directly to the writer without consulting property metadata. A null
        /// item becomes a JSON null literal, and any other item becomes an object with a single
        /// Name member.
        /// </summary>
        private void WriteNamedItem(global::System.Text.Json.Utf8JsonWriter writer, global::JsonContexts.NamedItem? value)
        {
            // Null is written as a literal rather than skipped, so a property name or array slot
            // the caller has already opened still receives a value.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // encodedName is also used by WriteMcpKey, so NamedItem and ApiKeyRecord emit their
            // Name member under the same JSON name. A null Name string is written as JSON null.
            writer.WriteString(encodedName, value.Name);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Declares NamedItem's single constructor parameter. Its Name uses the same resource
        /// string as the Name property's PropertyName, which is how the serializer pairs the JSON
        /// member with parameter position 0.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] CreateNamedItemConstructorParameters()
        {
            return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    // With HasDefaultValue false and DefaultValue default(string), an absent
                    // member leaves this argument null.
                    Name = global::App.Resources.StringTable.ResourceString53(),
                    ParameterType = typeof(global::System.String),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = default(global::System.String?)
                },
            };
        }

        /// <summary>
        /// Builds the six ApiKeyRecord descriptors in the order Id, Name, Key, IsEnabled,
        /// CreatedAt, LastUsedAt. WriteMcpKey writes the members in this same order, and
        /// CreateMcpKeyConstructorParameters numbers its positions the same way. All three must
        /// stay in step when a member is added or reordered.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CreateMcpKeyProperties(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Six slots, one each for info0 through info5 below.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
            {
                // Each getter in this method casts obj to ApiKeyRecord, so passing any other type
                // throws InvalidCastException. Each setter throws, so values read from JSON reach
                // the record only through the constructor delegate set in CreateMcpKeyInfo.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::JsonContexts.ApiKeyRecord),
                Converter = null,
                Getter = static obj => ((global::JsonContexts.ApiKeyRecord)obj).Id,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::App.Resources.StringTable.ResourceString628()),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::App.Resources.StringTable.ResourceString54(),
                JsonPropertyName = null
            };
            // Index 0 pairs with constructor parameter position 0, the Guid Id.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            // Name reuses ResourceString53, the same property name NamedItem uses, so both types
            // agree on that JSON member.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::JsonContexts.ApiKeyRecord),
                Converter = null,
                Getter = static obj => ((global::JsonContexts.ApiKeyRecord)obj).Name,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::App.Resources.StringTable.ResourceString628()),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::App.Resources.StringTable.ResourceString53(),
                JsonPropertyName = null
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            // Key uses ResourceString55, which Metric.Key also uses.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::JsonContexts.ApiKeyRecord),
                Converter = null,
                Getter = static obj => ((global::JsonContexts.ApiKeyRecord)obj).Key,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::App.Resources.StringTable.ResourceString628()),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::App.Resources.StringTable.ResourceString55(),
                JsonPropertyName = null
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            // IsEnabled is a non-nullable bool, which is why WriteMcpKey can emit it with
            // WriteBoolean instead of going through JsonSerializer.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::JsonContexts.ApiKeyRecord),
                Converter = null,
                Getter = static obj => ((global::JsonContexts.ApiKeyRecord)obj).IsEnabled,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::App.Resources.StringTable.ResourceString628()),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::App.Resources.StringTable.ResourceString56(),
                JsonPropertyName = null
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            // CreatedAt is a plain DateTimeOffset and is written with a typed writer call.
            // LastUsedAt, described next, is nullable and takes a different path in WriteMcpKey.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::JsonContexts.ApiKeyRecord),
                Converter = null,
                Getter = static obj => ((global::JsonContexts.ApiKeyRecord)obj).CreatedAt,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::App.Resources.StringTable.ResourceString628()),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::App.Resources.StringTable.ResourceString57(),
                JsonPropertyName = null
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            // Nullable<DateTimeOffset> is the declared value type here. A record that has never
            // been used can carry no value, and that case serializes as null.
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<global::System.DateTimeOffset>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::JsonContexts.ApiKeyRecord),
                Converter = null,
                Getter = static obj => ((global::JsonContexts.ApiKeyRecord)obj).LastUsedAt,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::App.Resources.StringTable.ResourceString628()),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::App.Resources.StringTable.ResourceString58(),
                JsonPropertyName = null
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);

            return properties;
        }

        /// <summary>
        /// Writes one ApiKeyRecord directly, in the fixed order of CreateMcpKeyProperties, using
        /// prepared name fields. No per-property metadata is looked up on each call.
        /// </summary>
        private void WriteMcpKey(global::System.Text.Json.Utf8JsonWriter writer, global::JsonContexts.ApiKeyRecord? value)
        {
            // A null record is written as a JSON null literal and produces no object at all.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // The Guid overload writes the id as a JSON string.
            writer.WriteString(encodedId, value.Id);
            writer.WriteString(encodedName, value.Name);
            // A null Key or Name string is written as JSON null, not as an empty string.
            writer.WriteString(encodedKey, value.Key);
            // Writes the JSON literal true or false.
            writer.WriteBoolean(EncodedName23, value.IsEnabled);
            // The DateTimeOffset overload writes an ISO 8601 string that includes the offset.
            writer.WriteString(EncodedName24, value.CreatedAt);
            // No typed writer call accepts a nullable DateTimeOffset, so the name is written
            // first. The value then goes through JsonSerializer with NullableDateTimeOffset
            // metadata, which writes null when LastUsedAt has no value and a date string
            // otherwise.
            writer.WritePropertyName(EncodedName25);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.LastUsedAt, NullableDateTimeOffset);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Positions 0 to 5 must match the args indexes that CreateMcpKeyInfo's creator casts. For
        /// example, args[3] is cast to Boolean, so moving IsEnabled away from position 3 would make
        /// deserialization throw InvalidCastException.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] CreateMcpKeyConstructorParameters()
        {
            return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    // Each parameter Name matches the PropertyName of the property in the same
                    // slot, and this is how JSON members are routed to constructor positions.
                    Name = global::App.Resources.StringTable.ResourceString54(),
                    ParameterType = typeof(global::System.Guid),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = default(global::System.Guid)
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = global::App.Resources.StringTable.ResourceString53(),
                    ParameterType = typeof(global::System.String),
                    Position = 1,
                    HasDefaultValue = false,
                    DefaultValue = default(global::System.String?)
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = global::App.Resources.StringTable.ResourceString55(),
                    ParameterType = typeof(global::System.String),
                    Position = 2,
                    HasDefaultValue = false,
                    DefaultValue = default(global::System.String?)
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = global::App.Resources.StringTable.ResourceString56(),
                    ParameterType = typeof(global::System.Boolean),
                    Position = 3,
                    HasDefaultValue = false,
                    DefaultValue = default(global::System.Boolean)
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = global::App.Resources.StringTable.ResourceString57(),
                    ParameterType = typeof(global::System.DateTimeOffset),
                    Position = 4,
                    HasDefaultValue = false,
                    DefaultValue = default(global::System.DateTimeOffset)
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    // The nullable parameter lets a JSON null reach the constructor as a
                    // DateTimeOffset? with no value.
                    Name = global::App.Resources.StringTable.ResourceString58(),
                    ParameterType = typeof(global::System.DateTimeOffset?),
                    Position = 5,
                    HasDefaultValue = false,
                    DefaultValue = default(global::System.DateTimeOffset?)
                },
            };
        }
        /// <summary>
        /// Returns ApiKeyRecord metadata. TryCreateValueInfo is tried first. Only when it returns
        /// false is object metadata assembled here from the property list, the constructor
        /// parameters and WriteMcpKey.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::JsonContexts.ApiKeyRecord> CreateMcpKeyInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryCreateValueInfo<global::JsonContexts.ApiKeyRecord>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::JsonContexts.ApiKeyRecord> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::JsonContexts.ApiKeyRecord>
                {
                    // ObjectCreator is null, so no parameterless construction is offered. Instead,
                    // the six collected arguments are cast by position and passed to the
                    // ApiKeyRecord constructor. The property initializer captures options, so the
                    // descriptors are built against the same options passed in here.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::JsonContexts.ApiKeyRecord((global::System.Guid)args[0], (global::System.String)args[1], (global::System.String)args[2], (global::System.Boolean)args[3], (global::System.DateTimeOffset)args[4], (global::System.DateTimeOffset?)args[5]),
                    PropertyMetadataInitializer = _ => CreateMcpKeyProperties(options),
                    ConstructorParameterMetadataInitializer = CreateMcpKeyConstructorParameters,
                    SerializeHandler = WriteMcpKey
                };

                // CreateObjectInfo binds the assembled value bag to options and produces the typed
                // metadata.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::JsonContexts.ApiKeyRecord>(options, objectInfo);
                // Null means there is no number-handling override at the type level, so options
                // decides.
                jsonTypeInfo.NumberHandling = null;
            }

            // This is set on both branches, so metadata returned by TryCreateValueInfo is also
            // marked as coming from this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Returns metadata for ApiKeyRecord[]. It follows the same TryCreateValueInfo-first
        /// pattern, but builds collection metadata instead of object metadata.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::JsonContexts.ApiKeyRecord[]> CreateMcpKeyArrayInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryCreateValueInfo<global::JsonContexts.ApiKeyRecord[]>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::JsonContexts.ApiKeyRecord[]> jsonTypeInfo))
            {
                // Only the array writer is supplied. CreateArrayInfo provides the array handling
                // around it, and elements rely on ApiKeyRecord metadata.
                var arrayInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::JsonContexts.ApiKeyRecord[]>
                {
                    ObjectCreator = null,
                    SerializeHandler = WriteMcpKeyArray
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateArrayInfo(options, arrayInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // This marks the array metadata with this context on either branch.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes an ApiKeyRecord array directly. A null array becomes null and an empty array
        /// becomes [], while a null element becomes null inside the array. For example, an array
        /// holding one record and one null writes [ {…}, null ].
        /// </summary>
        private void WriteMcpKeyArray(global::System.Text.Json.Utf8JsonWriter writer, global::JsonContexts.ApiKeyRecord[]? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            // Each element goes through WriteMcpKey, so its members keep the same order as a
            // standalone record.
            for (int i = 0; i < value.Length; i++)
            {
                this.WriteMcpKey(writer, value[i]);
            }

            writer.WriteEndArray();
        }
        /// <summary>
        /// Builds the single descriptor for MetricSet: Metrics, typed as
        /// IReadOnlyList&lt;Metric&gt; and readable only.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CreatePerformanceReportProperties(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::JsonContexts.Metric>>
            {
                // The setter throws like the others, so Metrics is filled only through the
                // MetricSet constructor's position 0.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::JsonContexts.MetricSet),
                Converter = null,
                Getter = static obj => ((global::JsonContexts.MetricSet)obj).Metrics,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::App.Resources.StringTable.ResourceString628()),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::App.Resources.StringTable.ResourceString59(),
                JsonPropertyName = null
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            return properties;
        }

        /// <summary>
        /// Writes a MetricSet as an object with one member. Null writes a JSON null literal
        /// instead.
        /// </summary>
        private void WritePerformanceReport(global::System.Text.Json.Utf8JsonWriter writer, global::JsonContexts.MetricSet? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // The member name is written first, so WriteBlList receives the writer positioned
            // where the Metrics value belongs.
            writer.WritePropertyName(EncodedName26);
            this.WriteBlList(writer, value.Metrics);
            writer.WriteEndObject();
        }

        /// <summary>
        /// This single parameter pairs with the Metrics property through the shared
        /// ResourceString59 name.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] CreatePerformanceReportConstructorParameters()
        {
            return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = global::App.Resources.StringTable.ResourceString59(),
                    ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::JsonContexts.Metric>),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = default(global::System.Collections.Generic.IReadOnlyList<global::JsonContexts.Metric>?)
                },
            };
        }
        /// <summary>
        /// Returns MetricSet metadata. It uses TryCreateValueInfo first, then falls back to object
        /// metadata whose creator passes args[0] to the MetricSet constructor.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::JsonContexts.MetricSet> CreatePerformanceReportInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryCreateValueInfo<global::JsonContexts.MetricSet>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::JsonContexts.MetricSet> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::JsonContexts.MetricSet>
                {
                    // No parameterless creator is supplied. The only way an instance is built from
                    // JSON is the one-argument constructor.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::JsonContexts.MetricSet((global::System.Collections.Generic.IReadOnlyList<global::JsonContexts.Metric>)args[0]),
                    PropertyMetadataInitializer = _ => CreatePerformanceReportProperties(options),
                    ConstructorParameterMetadataInitializer = CreatePerformanceReportConstructorParameters,
                    SerializeHandler = WritePerformanceReport
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::JsonContexts.MetricSet>(options, objectInfo);
                // There is no type-level number-handling override for MetricSet.
                jsonTypeInfo.NumberHandling = null;
            }

            // Both paths return metadata marked with this context as its origin.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Builds the four Metric descriptors in the order Key, DisplayName, Unit, Value.
        /// WritePerformanceMetric and CreatePerformanceMetricConstructorParameters follow this same
        /// order.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CreatePerformanceMetricProperties(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The length is four, matching info0 through info3.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            // Key reuses ResourceString55, the same JSON name as ApiKeyRecord.Key.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::JsonContexts.Metric),
                Converter = null,
                Getter = static obj => ((global::JsonContexts.Metric)obj).Key,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::App.Resources.StringTable.ResourceString628()),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::App.Resources.StringTable.ResourceString55(),
                JsonPropertyName = null
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::JsonContexts.Metric),
                Converter = null,
                Getter = static obj => ((global::JsonContexts.Metric)obj).DisplayName,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::App.Resources.StringTable.ResourceString628()),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::App.Resources.StringTable.ResourceString34(),
                JsonPropertyName = null
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::JsonContexts.Metric),
                Converter = null,
                Getter = static obj => ((global::JsonContexts.Metric)obj).Unit,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::App.Resources.StringTable.ResourceString628()),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::App.Resources.StringTable.ResourceString60(),
                JsonPropertyName = null
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            // Value is a nullable double, so a metric can carry no reading and still serialize.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<global::System.Double>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::JsonContexts.Metric),
                Converter = null,
                Getter = static obj => ((global::JsonContexts.Metric)obj).Value,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::App.Resources.StringTable.ResourceString628()),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::App.Resources.StringTable.ResourceString61(),
                JsonPropertyName = null
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            return properties;
        }

        /// <summary>
        /// Writes one Metric directly. Key, DisplayName and Unit use WriteString, which writes JSON
        /// null for a null string. A null Metric writes a JSON null literal.
        /// </summary>
        private void WritePerformanceMetric(global::System.Text.Json.Utf8JsonWriter writer, global::JsonContexts.Metric? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(encodedKey, value.Key);
            writer.WriteString(encodedDisplayName, value.DisplayName);
            writer.WriteString(encodedUnit, value.Unit);
            // Value goes through JsonSerializer with NullableDouble metadata because it is
            // nullable. For example, a null Value writes null and 2.5 writes 2.5.
            writer.WritePropertyName(EncodedName28);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Value, NullableDouble);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Positions 0 to 3 must line up with the args casts in CreatePerformanceMetricInfo. For
        /// example, args[3] is cast to Double?, so only Value may sit at position 3.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] CreatePerformanceMetricConstructorParameters()
        {
            return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = global::App.Resources.StringTable.ResourceString55(),
                    ParameterType = typeof(global::System.String),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = default(global::System.String?)
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = global::App.Resources.StringTable.ResourceString34(),
                    ParameterType = typeof(global::System.String),
                    Position = 1,
                    HasDefaultValue = false,
                    DefaultValue = default(global::System.String?)
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = global::App.Resources.StringTable.ResourceString60(),
                    ParameterType = typeof(global::System.String),
                    Position = 2,
                    HasDefaultValue = false,
                    DefaultValue = default(global::System.String?)
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    // The nullable double parameter lets a JSON null reach the constructor as a
                    // Double? with no value.
                    Name = global::App.Resources.StringTable.ResourceString61(),
                    ParameterType = typeof(global::System.Double?),
                    Position = 3,
                    HasDefaultValue = false,
                    DefaultValue = default(global::System.Double?)
                },
            };
        }
        /// <summary>
        /// Returns Metric metadata. It tries TryCreateValueInfo first, then assembles object
        /// metadata from the four descriptors, the four constructor parameters and
        /// WritePerformanceMetric.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::JsonContexts.Metric> CreatePerformanceMetricInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryCreateValueInfo<global::JsonContexts.Metric>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::JsonContexts.Metric> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::JsonContexts.Metric>
                {
                    // Instances are built only through the four-argument constructor, with
                    // arguments cast in position order Key, DisplayName, Unit, Value.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::JsonContexts.Metric((global::System.String)args[0], (global::System.String)args[1], (global::System.String)args[2], (global::System.Double?)args[3]),
                    PropertyMetadataInitializer = _ => CreatePerformanceMetricProperties(options),
                    ConstructorParameterMetadataInitializer = CreatePerformanceMetricConstructorParameters,
                    SerializeHandler = WritePerformanceMetric
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::JsonContexts.Metric>(options, objectInfo);
                // No number-handling override is set here, so a Value such as 2.5 follows the
                // options' number rules.
                jsonTypeInfo.NumberHandling = null;
            }

            // This marks Metric metadata from either branch as originating in this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

    }
}
