/*
 * Describes and writes the JSON shape of SessionExport.SessionUploadRequest for AppJsonContext.
 * CreatePropertyInfos2 builds a 21-entry metadata array that System.Text.Json uses to read each
 * property through a static getter. Every setter throws, so this metadata only supports reading
 * values out of a request. WriteCaptureReport writes the same 21 properties, in the same order,
 * straight to a Utf8JsonWriter, using encoded names held elsewhere in the partial class. It hands
 * nested values to WriteBlList, WritePerformanceReport, WriteSessionExportMetadata and the
 * NullableDouble type info. When a request property is added, removed or reordered, both methods
 * have to change together.
 */
namespace JsonContexts {
    internal sealed partial class AppJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver {
        /// <summary>
        /// Returns one JsonPropertyInfo per serialized property of SessionUploadRequest, built
        /// against the given options so converters, naming policy and ignore rules come from them;
        /// the array order matches the order WriteCaptureReport uses, index 0 for Name through
        /// index 20 for Metadata.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CreatePropertyInfos2(global::System.Text.Json.JsonSerializerOptions options) {
            // The size is fixed at 21 slots, indices 0 through 20, and each is filled exactly once
            // below; adding a property means growing this size as well as appending a block,
            // otherwise the new assignment throws IndexOutOfRangeException.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[21];
            // Every block follows one template: a public, non-virtual property of
            // SessionUploadRequest read by a static cast-and-get lambda, with Converter,
            // IgnoreCondition and NumberHandling left null so each falls back to what the options
            // resolve for the value type; this first one covers Name, a string.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                // These three flags describe a plain public instance property, so the serializer
                // treats it as an ordinary readable member and needs no JsonInclude to reach it.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SessionExport.SessionUploadRequest),
                Converter = null,
                Getter = static obj => ((global::SessionExport.SessionUploadRequest)obj).Name,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::AppResources.StringTable.ResourceString628()),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::AppResources.StringTable.ResourceString53(),
                JsonPropertyName = null
            };
            // CreatePropertyInfo binds the template to the options; with JsonPropertyName null,
            // the JSON key is taken from PropertyName and passed through the options' naming
            // policy when one is set.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            // Like every entry here, TargetPackage has a setter that throws
            // InvalidOperationException with the ResourceString628 message, so any attempt by the
            // serializer to assign it fails loudly instead of dropping the value.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SessionExport.SessionUploadRequest),
                Converter = null,
                Getter = static obj => ((global::SessionExport.SessionUploadRequest)obj).TargetPackage,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::AppResources.StringTable.ResourceString628()),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::AppResources.StringTable.ResourceString104(),
                JsonPropertyName = null
            };
            // The getter casts obj to SessionUploadRequest without a check; it is only ever handed
            // instances of that declaring type by the metadata this array belongs to.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            // SceneName, index 2, uses the same string template; a null SceneName is read as null
            // and written as JSON null unless the options ignore null values.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SessionExport.SessionUploadRequest),
                Converter = null,
                Getter = static obj => ((global::SessionExport.SessionUploadRequest)obj).SceneName,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::AppResources.StringTable.ResourceString628()),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::AppResources.StringTable.ResourceString105(),
                JsonPropertyName = null
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            // Platform, index 3, is read-only like the others, so this property info can describe
            // it for writing but never fill it from JSON.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SessionExport.SessionUploadRequest),
                Converter = null,
                Getter = static obj => ((global::SessionExport.SessionUploadRequest)obj).Platform,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::AppResources.StringTable.ResourceString628()),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::AppResources.StringTable.ResourceString106(),
                JsonPropertyName = null
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            // SystemVersion, index 4, takes its key from ResourceString42, a different resource
            // from the neighbouring entries, while still following the same string template.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SessionExport.SessionUploadRequest),
                Converter = null,
                Getter = static obj => ((global::SessionExport.SessionUploadRequest)obj).SystemVersion,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::AppResources.StringTable.ResourceString628()),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::AppResources.StringTable.ResourceString42(),
                JsonPropertyName = null
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);
            // AppVersion, index 5, uses the same string template, with the key from
            // ResourceString107.
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SessionExport.SessionUploadRequest),
                Converter = null,
                Getter = static obj => ((global::SessionExport.SessionUploadRequest)obj).AppVersion,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::AppResources.StringTable.ResourceString628()),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::AppResources.StringTable.ResourceString107(),
                JsonPropertyName = null
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);
            // DeviceName, index 6, and DeviceId, index 7, are two separate string entries; each
            // needs its own slot and key so both appear in the output.
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SessionExport.SessionUploadRequest),
                Converter = null,
                Getter = static obj => ((global::SessionExport.SessionUploadRequest)obj).DeviceName,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::AppResources.StringTable.ResourceString628()),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::AppResources.StringTable.ResourceString40(),
                JsonPropertyName = null
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);
            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SessionExport.SessionUploadRequest),
                Converter = null,
                Getter = static obj => ((global::SessionExport.SessionUploadRequest)obj).DeviceId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::AppResources.StringTable.ResourceString628()),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::AppResources.StringTable.ResourceString41(),
                JsonPropertyName = null
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);
            // GpuModel, index 8, is the last string entry; the blocks after it change the generic
            // argument to match each property's type, which selects the converter the options
            // resolve.
            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SessionExport.SessionUploadRequest),
                Converter = null,
                Getter = static obj => ((global::SessionExport.SessionUploadRequest)obj).GpuModel,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::AppResources.StringTable.ResourceString628()),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::AppResources.StringTable.ResourceString44(),
                JsonPropertyName = null
            };
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info8);
            // DurationSeconds is a plain double, so with NumberHandling null the options decide
            // its number handling, for example writing it as a quoted string if WriteAsString is
            // set globally.
            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SessionExport.SessionUploadRequest),
                Converter = null,
                Getter = static obj => ((global::SessionExport.SessionUploadRequest)obj).DurationSeconds,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::AppResources.StringTable.ResourceString628()),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::AppResources.StringTable.ResourceString108(),
                JsonPropertyName = null
            };
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info9);
            // SampleCount is an int with no null state, so a request with no samples yields 0
            // rather than a missing value, unless the options' ignore condition skips default
            // values.
            var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SessionExport.SessionUploadRequest),
                Converter = null,
                Getter = static obj => ((global::SessionExport.SessionUploadRequest)obj).SampleCount,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::AppResources.StringTable.ResourceString628()),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::AppResources.StringTable.ResourceString109(),
                JsonPropertyName = null
            };
            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info10);
            // AverageFps and the next three metrics are nullable doubles: a request without an
            // average is read as null and one with 59.5 is read as 59.5, and the options' ignore
            // condition decides whether nulls are written.
            var info11 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SessionExport.SessionUploadRequest),
                Converter = null,
                Getter = static obj => ((global::SessionExport.SessionUploadRequest)obj).AverageFps,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::AppResources.StringTable.ResourceString628()),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::AppResources.StringTable.ResourceString110(),
                JsonPropertyName = null
            };
            properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info11);
            // PeakMemoryMb at index 12 shares the nullable double template, so a missing
            // measurement stays distinct from a measured 0.
            var info12 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SessionExport.SessionUploadRequest),
                Converter = null,
                Getter = static obj => ((global::SessionExport.SessionUploadRequest)obj).PeakMemoryMb,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::AppResources.StringTable.ResourceString628()),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::AppResources.StringTable.ResourceString111(),
                JsonPropertyName = null
            };
            properties[12] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info12);
            // AverageAppCpuPercent at index 13 is also a nullable double; no range is enforced
            // here, so whatever the request holds is passed through as is.
            var info13 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SessionExport.SessionUploadRequest),
                Converter = null,
                Getter = static obj => ((global::SessionExport.SessionUploadRequest)obj).AverageAppCpuPercent,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::AppResources.StringTable.ResourceString628()),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::AppResources.StringTable.ResourceString112(),
                JsonPropertyName = null
            };
            properties[13] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info13);
            // JankRate at index 14 completes the four nullable metrics that WriteCaptureReport
            // routes through the NullableDouble type info.
            var info14 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SessionExport.SessionUploadRequest),
                Converter = null,
                Getter = static obj => ((global::SessionExport.SessionUploadRequest)obj).JankRate,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::AppResources.StringTable.ResourceString628()),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::AppResources.StringTable.ResourceString113(),
                JsonPropertyName = null
            };
            properties[14] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info14);
            // ExportedAt is a DateTimeOffset value type with no null state; the converter the
            // options resolve for it keeps the offset along with the time.
            var info15 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SessionExport.SessionUploadRequest),
                Converter = null,
                Getter = static obj => ((global::SessionExport.SessionUploadRequest)obj).ExportedAt,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::AppResources.StringTable.ResourceString628()),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::AppResources.StringTable.ResourceString114(),
                JsonPropertyName = null
            };
            properties[15] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info15);
            // MetricKeys is declared as IReadOnlyList of MetricKey, so the options resolve a
            // collection converter for that interface type; a null list becomes null and an empty
            // one an empty array.
            var info16 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::SessionExport.MetricKey>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SessionExport.SessionUploadRequest),
                Converter = null,
                Getter = static obj => ((global::SessionExport.SessionUploadRequest)obj).MetricKeys,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::AppResources.StringTable.ResourceString628()),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::AppResources.StringTable.ResourceString115(),
                JsonPropertyName = null
            };
            properties[16] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info16);
            // Frames uses the same IReadOnlyList template with MetricSnapshot as its element type.
            var info17 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::SessionExport.MetricSnapshot>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SessionExport.SessionUploadRequest),
                Converter = null,
                Getter = static obj => ((global::SessionExport.SessionUploadRequest)obj).Frames,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::AppResources.StringTable.ResourceString628()),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::AppResources.StringTable.ResourceString116(),
                JsonPropertyName = null
            };
            properties[17] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info17);
            // FrameTimeBlocks is the third list, holding FrameTimeSample elements; each of the
            // three lists gets its own element metadata from the options.
            var info18 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::SessionExport.FrameTimeSample>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SessionExport.SessionUploadRequest),
                Converter = null,
                Getter = static obj => ((global::SessionExport.SessionUploadRequest)obj).FrameTimeBlocks,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::AppResources.StringTable.ResourceString628()),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::AppResources.StringTable.ResourceString117(),
                JsonPropertyName = null
            };
            properties[18] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info18);
            // PerformanceOverview is typed as MetricSet from this namespace, so its inner shape
            // comes from the options' type info for MetricSet rather than being described here.
            var info19 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::JsonContexts.MetricSet>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SessionExport.SessionUploadRequest),
                Converter = null,
                Getter = static obj => ((global::SessionExport.SessionUploadRequest)obj).PerformanceOverview,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::AppResources.StringTable.ResourceString628()),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::AppResources.StringTable.ResourceString118(),
                JsonPropertyName = null
            };
            properties[19] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info19);
            // Metadata, the last entry at index 20, is a nested SessionExportMetadata object
            // resolved the same way through the options.
            var info20 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::ZalvaRel.Application.Sessions.SessionExportMetadata>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SessionExport.SessionUploadRequest),
                Converter = null,
                Getter = static obj => ((global::SessionExport.SessionUploadRequest)obj).Metadata,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(global::AppResources.StringTable.ResourceString628()),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::AppResources.StringTable.ResourceString119(),
                JsonPropertyName = null
            };
            properties[20] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info20);
            // By this point all 21 slots are set; a skipped index would leave a null entry in the
            // returned array.
            return properties;
        }

        /// <summary>
        /// Writes one request as a JSON object without JsonPropertyInfo lookups: every property is
        /// written unconditionally with a pre-encoded name, in the same order as
        /// CreatePropertyInfos2, so the naming policy and ignore conditions in the options do not
        /// change these keys or skip values.
        /// </summary>
        private void WriteCaptureReport(global::System.Text.Json.Utf8JsonWriter writer, global::SessionExport.SessionUploadRequest? value) {
            // A null request is written as the literal null rather than an empty object and the
            // method returns at once, so the writer ends up just past one complete value either
            // way.
            if (value == default) {
                writer.WriteNullValue();
                return;
            }
            // Every write after this belongs to this object until WriteEndObject; if any write
            // throws in between, the writer is left inside an unfinished object.
            writer.WriteStartObject();
            // WriteString writes JSON null for a null string and escapes any other text, so these
            // nine string properties are always present even when null or empty.
            writer.WriteString(encodedName, value.Name);
            writer.WriteString(EncodedName71, value.TargetPackage);
            writer.WriteString(EncodedName72, value.SceneName);
            writer.WriteString(EncodedName73, value.Platform);
            writer.WriteString(EncodedName09, value.SystemVersion);
            writer.WriteString(EncodedName74, value.AppVersion);
            writer.WriteString(EncodedName07, value.DeviceName);
            writer.WriteString(EncodedName08, value.DeviceId);
            writer.WriteString(EncodedName11, value.GpuModel);
            // The double is written as is; Utf8JsonWriter throws ArgumentException for NaN or
            // infinity, so DurationSeconds has to be finite for the write to succeed.
            writer.WriteNumber(EncodedName75, value.DurationSeconds);
            // SampleCount is written as a plain integer, 0 included.
            writer.WriteNumber(EncodedName76, value.SampleCount);
            // Each nullable metric is written as a name and then a value serialized through the
            // NullableDouble type info, which writes null when there is no value and the number
            // otherwise; with AverageFps null and PeakMemoryMb 512.5, the object gets a null entry
            // and then a 512.5 entry.
            writer.WritePropertyName(EncodedName77);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.AverageFps, this.NullableDouble);
            writer.WritePropertyName(EncodedName78);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.PeakMemoryMb, this.NullableDouble);
            // The name must be written right before its serialized value; writing two names in a
            // row, or a value with no name, makes the writer throw while validation is on.
            writer.WritePropertyName(EncodedName79);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.AverageAppCpuPercent, this.NullableDouble);
            writer.WritePropertyName(EncodedName80);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.JankRate, this.NullableDouble);
            // This DateTimeOffset overload formats ExportedAt as an ISO 8601 round-trip string
            // that includes the offset.
            writer.WriteString(EncodedName81, value.ExportedAt);
            writer.WritePropertyName(EncodedName82);
            // Each list is written as its name followed by a WriteBlList call, and overload
            // resolution picks the writer by element type: MetricKey here, MetricSnapshot for
            // Frames and FrameTimeSample for FrameTimeBlocks.
            this.WriteBlList(writer, value.MetricKeys);
            writer.WritePropertyName(EncodedName83);
            this.WriteBlList(writer, value.Frames);
            writer.WritePropertyName(EncodedName84);
            this.WriteBlList(writer, value.FrameTimeBlocks);
            writer.WritePropertyName(EncodedName85);
            // The two nested objects are handed to their own writers after their names; each
            // writer must produce exactly one JSON value, otherwise the object written here
            // becomes malformed.
            this.WritePerformanceReport(writer, value.PerformanceOverview);
            writer.WritePropertyName(EncodedName86);
            this.WriteSessionExportMetadata(writer, value.Metadata);
            // Closes the object opened at the start; Utf8JsonWriter checks this pairing by default
            // and throws InvalidOperationException if the nesting does not match.
            writer.WriteEndObject();
        }
    }
}
