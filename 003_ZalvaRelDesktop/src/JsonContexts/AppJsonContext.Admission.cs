/*
 * Supplies System.Text.Json metadata for the admission messages ConcurrencyRejection,
 * QuotaActivation, QuotaEnvelope and LeaseDetails, plus constructor-parameter metadata for a
 * five-argument start request. Each public property fetches a JsonTypeInfo from Options the first
 * time it is read and keeps it in a field. Each Create...TypeInfo method builds its metadata from
 * three parts: a property list, a constructor-parameter list whose positions match the args
 * indices in a creator lambda, and a Write... method that emits the object directly. Objects are
 * read only through their constructors, because every property setter here throws. QuotaEnvelope
 * nests LeaseDetails, so WriteHeartbeatResponse hands its Quota to WriteLease.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using App.Resources;
using SessionExport;

namespace JsonContexts
{
    internal sealed partial class AppJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Describes five constructor parameters in positional order. Positions 0 to 4 must stay
        /// aligned with whatever creator casts args by index: moving an entry without changing
        /// those casts would feed a value to the wrong parameter. The first two names come from
        /// ResourceString79 and ResourceString80, the same strings that name
        /// QuotaEnvelope.ServerTime and LeaseDetails.RemainingSeconds below.
        /// </summary>
        private static JsonParameterInfoValues[] StartRequestConstructorParameters()
        {
            // HasDefaultValue is false for all five entries, so DefaultValue only records the type
            // default: default(DateTimeOffset), 0L, and null for the three reference types.
            return new JsonParameterInfoValues[5]
            {
            new JsonParameterInfoValues
            {
                Name = StringTable.ResourceString79(),
                ParameterType = typeof(DateTimeOffset),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = default(DateTimeOffset)
            },
            new JsonParameterInfoValues
            {
                Name = StringTable.ResourceString80(),
                ParameterType = typeof(long),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = 0L
            },
            new JsonParameterInfoValues
            {
                Name = StringTable.ResourceString81(),
                ParameterType = typeof(TimeWindow),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new JsonParameterInfoValues
            {
                Name = StringTable.ResourceString82(),
                ParameterType = typeof(EntitlementInfo),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new JsonParameterInfoValues
            {
                Name = StringTable.ResourceString83(),
                ParameterType = typeof(IReadOnlyList<PlanPeriod>),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null
            }
            };
        }

        /// <summary>
        /// Returns the ConcurrencyRejection metadata. The first read resolves it through
        /// Options.GetTypeInfo and stores it in capacityFullResponseInfo; later reads return that
        /// stored instance without asking Options again.
        /// </summary>
        public JsonTypeInfo<ConcurrencyRejection> SamplingAdmissionCapacityFullResponse
        {
            get
            {
                // The assignment inside the parentheses stores the lookup result before it is
                // returned, so the field is filled on the first call. The cast assumes Options
                // returns a JsonTypeInfo<ConcurrencyRejection> for that type.
                return capacityFullResponseInfo ?? (JsonTypeInfo<ConcurrencyRejection>)(capacityFullResponseInfo = (JsonTypeInfo<ConcurrencyRejection>)Options.GetTypeInfo(typeof(ConcurrencyRejection)));
            }
        }

        /// <summary>
        /// Builds ConcurrencyRejection metadata for the given options. When TryCreateValueInfo
        /// yields metadata, that result is used as is. Otherwise the type is described as an object
        /// that is constructed through its four-argument constructor and written by
        /// WriteCapacityFullResponse.
        /// </summary>
        private JsonTypeInfo<ConcurrencyRejection> CreateCapacityFullResponseTypeInfo(JsonSerializerOptions options)
        {
            JsonTypeInfo<ConcurrencyRejection> element;
            if (!TryCreateValueInfo<ConcurrencyRejection>(options, out element))
            {
                // ObjectCreator is null, so there is no parameterless path. Reading collects the
                // four JSON values into args at the positions from
                // CapacityFullResponseConstructorParameters and then calls the constructor; for
                // example, args {code, 3L, 5, 30} becomes new ConcurrencyRejection(code, 3, 5,
                // 30). The initializer lambdas capture options and are handed to the metadata
                // services rather than run here.
                JsonObjectInfoValues<ConcurrencyRejection> objectInfo = new JsonObjectInfoValues<ConcurrencyRejection>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = (object[] args) => new ConcurrencyRejection((string)args[0], (long)args[1], (int)args[2], (int)args[3]),
                    PropertyMetadataInitializer = (JsonSerializerContext _) => CreateCapacityFullResponseProperties(options),
                    ConstructorParameterMetadataInitializer = () => CapacityFullResponseConstructorParameters(),
                    SerializeHandler = WriteCapacityFullResponse
                };
                // CreateObjectInfo turns the values into the JsonTypeInfo. Setting NumberHandling
                // to null on the next line leaves number handling to the options instead of a
                // type-level setting.
                element = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                element.NumberHandling = null;
            }

            // Set on both branches, so the metadata is marked as coming from this context whether
            // it came from TryCreateValueInfo or from CreateObjectInfo.
            element.OriginatingResolver = this;
            return element;
        }

        /// <summary>
        /// Describes the four read-only properties Code, ActiveCount, Maximum and
        /// RetryAfterSeconds. Each getter casts the boxed object back to ConcurrencyRejection. Each
        /// setter throws InvalidOperationException with ResourceString628, so values can enter an
        /// instance only through the constructor. PropertyName uses ResourceString84 to
        /// ResourceString87, the same strings that name the constructor parameters, which pairs
        /// each JSON value with its constructor argument.
        /// </summary>
        private static JsonPropertyInfo[] CreateCapacityFullResponseProperties(JsonSerializerOptions options)
        {
            JsonPropertyInfoValues<string> values = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ConcurrencyRejection),
                Converter = null,
                Getter = (object obj) => ((ConcurrencyRejection)obj).Code,
                Setter = delegate(object obj, string value)
                {
                    // Reached only if something tries to assign Code through this metadata. Every
                    // other setter in this file throws with the same message.
                    throw new InvalidOperationException(StringTable.ResourceString628());
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = StringTable.ResourceString84(),
                JsonPropertyName = null
            };
            // ActiveCount is a long, while Maximum and RetryAfterSeconds are int. These value
            // types must match the constructor parameter types, because the creator lambda unboxes
            // args with exactly these casts.
            JsonPropertyInfoValues<long> values2 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ConcurrencyRejection),
                Converter = null,
                Getter = (object obj) => ((ConcurrencyRejection)obj).ActiveCount,
                Setter = delegate(object obj, long value)
                {
                    throw new InvalidOperationException(StringTable.ResourceString628());
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = StringTable.ResourceString85(),
                JsonPropertyName = null
            };
            JsonPropertyInfoValues<int> values3 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ConcurrencyRejection),
                Converter = null,
                Getter = (object obj) => ((ConcurrencyRejection)obj).Maximum,
                Setter = delegate(object obj, int value)
                {
                    throw new InvalidOperationException(StringTable.ResourceString628());
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = StringTable.ResourceString86(),
                JsonPropertyName = null
            };
            JsonPropertyInfoValues<int> values4 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ConcurrencyRejection),
                Converter = null,
                Getter = (object obj) => ((ConcurrencyRejection)obj).RetryAfterSeconds,
                Setter = delegate(object obj, int value)
                {
                    throw new InvalidOperationException(StringTable.ResourceString628());
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = StringTable.ResourceString87(),
                JsonPropertyName = null
            };
            // Properties are listed in the same order that WriteCapacityFullResponse writes them.
            return new JsonPropertyInfo[4]
            {
            JsonMetadataServices.CreatePropertyInfo(options, values),
            JsonMetadataServices.CreatePropertyInfo(options, values2),
            JsonMetadataServices.CreatePropertyInfo(options, values3),
            JsonMetadataServices.CreatePropertyInfo(options, values4)
            };
        }

        /// <summary>
        /// Writes a ConcurrencyRejection straight to the writer without consulting property
        /// metadata. A null instance becomes JSON null. Otherwise the four members are written in
        /// the fixed order Code, ActiveCount, Maximum, RetryAfterSeconds, using the EncodedName51
        /// to EncodedName54 fields as property names.
        /// </summary>
        private void WriteCapacityFullResponse(Utf8JsonWriter writer, ConcurrencyRejection? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // If Code is null, Utf8JsonWriter.WriteString writes a JSON null, so the member is
            // still present.
            writer.WriteString(EncodedName51, value.Code);
            // ActiveCount goes out as a 64-bit number, so a value beyond int range, such as
            // 3000000000, is written unchanged.
            writer.WriteNumber(EncodedName52, value.ActiveCount);
            writer.WriteNumber(EncodedName53, value.Maximum);
            writer.WriteNumber(EncodedName54, value.RetryAfterSeconds);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Parameter metadata for the four-argument ConcurrencyRejection constructor. Positions 0
        /// to 3 must line up with args[0] to args[3] in the creator lambda, whose casts are string,
        /// long, int and int. HasDefaultValue is false throughout, so each DefaultValue is just the
        /// type default.
        /// </summary>
        private static JsonParameterInfoValues[] CapacityFullResponseConstructorParameters()
        {
            return new JsonParameterInfoValues[4]
            {
            new JsonParameterInfoValues
            {
                Name = StringTable.ResourceString84(),
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new JsonParameterInfoValues
            {
                Name = StringTable.ResourceString85(),
                ParameterType = typeof(long),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = 0L
            },
            new JsonParameterInfoValues
            {
                Name = StringTable.ResourceString86(),
                ParameterType = typeof(int),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = 0
            },
            new JsonParameterInfoValues
            {
                Name = StringTable.ResourceString87(),
                ParameterType = typeof(int),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = 0
            }
            };
        }

        /// <summary>
        /// Returns the QuotaActivation metadata. It is resolved through Options.GetTypeInfo on the
        /// first read and then held in exportOptionsTypeInfo.
        /// </summary>
        public JsonTypeInfo<QuotaActivation> SamplingAdmissionHeartbeatRequest
        {
            get
            {
                return exportOptionsTypeInfo ?? (JsonTypeInfo<QuotaActivation>)(exportOptionsTypeInfo = (JsonTypeInfo<QuotaActivation>)Options.GetTypeInfo(typeof(QuotaActivation)));
            }
        }

        /// <summary>
        /// Built the same way as ConcurrencyRejection, but QuotaActivation has a single bool
        /// constructor argument. Here args holds one element cast to bool, and
        /// WriteHeartbeatRequest writes the object.
        /// </summary>
        private JsonTypeInfo<QuotaActivation> CreateHeartbeatRequestTypeInfo(JsonSerializerOptions options)
        {
            JsonTypeInfo<QuotaActivation> element;
            if (!TryCreateValueInfo<QuotaActivation>(options, out element))
            {
                JsonObjectInfoValues<QuotaActivation> objectInfo = new JsonObjectInfoValues<QuotaActivation>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = (object[] args) => new QuotaActivation((bool)args[0]),
                    PropertyMetadataInitializer = (JsonSerializerContext _) => CreateHeartbeatRequestProperties(options),
                    ConstructorParameterMetadataInitializer = () => HeartbeatRequestConstructorParameters(),
                    SerializeHandler = WriteHeartbeatRequest
                };
                element = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                element.NumberHandling = null;
            }

            element.OriginatingResolver = this;
            return element;
        }

        /// <summary>
        /// Describes the one property, ActivateQuota, named by ResourceString88. That string also
        /// names the constructor parameter, which routes the JSON value to args[0]. Its setter
        /// throws like the others.
        /// </summary>
        private static JsonPropertyInfo[] CreateHeartbeatRequestProperties(JsonSerializerOptions options)
        {
            JsonPropertyInfoValues<bool> values = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(QuotaActivation),
                Converter = null,
                Getter = (object obj) => ((QuotaActivation)obj).ActivateQuota,
                Setter = delegate(object obj, bool value)
                {
                    throw new InvalidOperationException(StringTable.ResourceString628());
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = StringTable.ResourceString88(),
                JsonPropertyName = null
            };
            return new JsonPropertyInfo[1]
            {
            JsonMetadataServices.CreatePropertyInfo(options, values)
            };
        }

        /// <summary>
        /// Writes a QuotaActivation as an object holding one boolean under EncodedName55, or JSON
        /// null when the instance is null. A false flag is still written as a false member, not
        /// left out.
        /// </summary>
        private void WriteHeartbeatRequest(Utf8JsonWriter writer, QuotaActivation? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteBoolean(EncodedName55, value.ActivateQuota);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Single bool parameter at position 0. Its DefaultValue of false is only the bool default,
        /// not a declared default, because HasDefaultValue is false.
        /// </summary>
        private static JsonParameterInfoValues[] HeartbeatRequestConstructorParameters()
        {
            return new JsonParameterInfoValues[1]
            {
            new JsonParameterInfoValues
            {
                Name = StringTable.ResourceString88(),
                ParameterType = typeof(bool),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = false
            }
            };
        }

        /// <summary>
        /// Returns the QuotaEnvelope metadata, kept in exportFilterTypeInfo after the first
        /// Options.GetTypeInfo lookup.
        /// </summary>
        public JsonTypeInfo<QuotaEnvelope> SamplingAdmissionHeartbeatResponse
        {
            get
            {
                return exportFilterTypeInfo ?? (JsonTypeInfo<QuotaEnvelope>)(exportFilterTypeInfo = (JsonTypeInfo<QuotaEnvelope>)Options.GetTypeInfo(typeof(QuotaEnvelope)));
            }
        }

        /// <summary>
        /// Builds QuotaEnvelope metadata whose creator takes a DateTimeOffset and a LeaseDetails.
        /// The cast on args[1] accepts null, so an envelope can be constructed without a lease.
        /// </summary>
        private JsonTypeInfo<QuotaEnvelope> CreateHeartbeatResponseTypeInfo(JsonSerializerOptions options)
        {
            JsonTypeInfo<QuotaEnvelope> element;
            if (!TryCreateValueInfo<QuotaEnvelope>(options, out element))
            {
                JsonObjectInfoValues<QuotaEnvelope> objectInfo = new JsonObjectInfoValues<QuotaEnvelope>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = (object[] args) => new QuotaEnvelope((DateTimeOffset)args[0], (LeaseDetails)args[1]),
                    PropertyMetadataInitializer = (JsonSerializerContext _) => CreateHeartbeatResponseProperties(options),
                    ConstructorParameterMetadataInitializer = () => HeartbeatResponseConstructorParameters(),
                    SerializeHandler = WriteHeartbeatResponse
                };
                element = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                element.NumberHandling = null;
            }

            element.OriginatingResolver = this;
            return element;
        }

        /// <summary>
        /// ServerTime and Quota are named by ResourceString79 and ResourceString89, matching
        /// HeartbeatResponseConstructorParameters. Because Quota is a LeaseDetails, handling it
        /// through metadata needs LeaseDetails metadata from the same options.
        /// </summary>
        private static JsonPropertyInfo[] CreateHeartbeatResponseProperties(JsonSerializerOptions options)
        {
            JsonPropertyInfoValues<DateTimeOffset> values = new JsonPropertyInfoValues<DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(QuotaEnvelope),
                Converter = null,
                Getter = (object obj) => ((QuotaEnvelope)obj).ServerTime,
                Setter = delegate(object obj, DateTimeOffset value)
                {
                    throw new InvalidOperationException(StringTable.ResourceString628());
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = StringTable.ResourceString79(),
                JsonPropertyName = null
            };
            // The setter is typed LeaseDetails? because Quota is nullable; like every other setter
            // here, it throws.
            JsonPropertyInfoValues<LeaseDetails> values2 = new JsonPropertyInfoValues<LeaseDetails>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(QuotaEnvelope),
                Converter = null,
                Getter = (object obj) => ((QuotaEnvelope)obj).Quota,
                Setter = delegate(object obj, LeaseDetails? value)
                {
                    throw new InvalidOperationException(StringTable.ResourceString628());
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = StringTable.ResourceString89(),
                JsonPropertyName = null
            };
            return new JsonPropertyInfo[2]
            {
            JsonMetadataServices.CreatePropertyInfo(options, values),
            JsonMetadataServices.CreatePropertyInfo(options, values2)
            };
        }

        /// <summary>
        /// Writes the envelope as ServerTime followed by a nested Quota. The property name is
        /// written separately, and WriteLease then writes either the lease object or JSON null.
        /// This keeps every member name followed by exactly one value.
        /// </summary>
        private void WriteHeartbeatResponse(Utf8JsonWriter writer, QuotaEnvelope? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // Writing a DateTimeOffset with WriteString produces an ISO 8601 string that includes
            // the offset.
            writer.WriteString(EncodedName46, value.ServerTime);
            writer.WritePropertyName(EncodedName56);
            // Must follow WritePropertyName. Inside an object, a validating Utf8JsonWriter throws
            // if a value is written without a name before it.
            WriteLease(writer, value.Quota);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Two parameters, ServerTime at position 0 and Quota at position 1, matching the casts
        /// (DateTimeOffset)args[0] and (LeaseDetails)args[1] in the creator.
        /// </summary>
        private static JsonParameterInfoValues[] HeartbeatResponseConstructorParameters()
        {
            return new JsonParameterInfoValues[2]
            {
            new JsonParameterInfoValues
            {
                Name = StringTable.ResourceString79(),
                ParameterType = typeof(DateTimeOffset),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = default(DateTimeOffset)
            },
            new JsonParameterInfoValues
            {
                Name = StringTable.ResourceString89(),
                ParameterType = typeof(LeaseDetails),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null
            }
            };
        }

        /// <summary>
        /// Returns the LeaseDetails metadata, kept in exportMetricsTypeInfo after the first
        /// Options.GetTypeInfo lookup.
        /// </summary>
        public JsonTypeInfo<LeaseDetails> SamplingAdmissionQuotaResponse
        {
            get
            {
                return exportMetricsTypeInfo ?? (JsonTypeInfo<LeaseDetails>)(exportMetricsTypeInfo = (JsonTypeInfo<LeaseDetails>)Options.GetTypeInfo(typeof(LeaseDetails)));
            }
        }

        /// <summary>
        /// Builds LeaseDetails metadata with a five-argument creator taking DateTimeOffset, string,
        /// bool, long and string, in that order. WriteLease is the direct writer here and is also
        /// called by WriteHeartbeatResponse for the nested Quota. Any change to its output
        /// therefore affects both a standalone lease and the envelope.
        /// </summary>
        private JsonTypeInfo<LeaseDetails> CreateLeaseTypeInfo(JsonSerializerOptions options)
        {
            JsonTypeInfo<LeaseDetails> element;
            if (!TryCreateValueInfo<LeaseDetails>(options, out element))
            {
                JsonObjectInfoValues<LeaseDetails> objectInfo = new JsonObjectInfoValues<LeaseDetails>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = (object[] args) => new LeaseDetails((DateTimeOffset)args[0], (string)args[1], (bool)args[2], (long)args[3], (string)args[4]),
                    PropertyMetadataInitializer = (JsonSerializerContext _) => CreateLeaseProperties(options),
                    ConstructorParameterMetadataInitializer = () => LeaseConstructorParameters(),
                    SerializeHandler = WriteLease
                };
                element = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                element.NumberHandling = null;
            }

            element.OriginatingResolver = this;
            return element;
        }

        /// <summary>
        /// Describes LeaseEndsAt, EntitlementType, ShouldStop, RemainingSeconds and StopReason.
        /// RemainingSeconds takes its name from ResourceString80, the same string used for the
        /// second start-request parameter. The EntitlementType and StopReason setters are typed
        /// string? because those properties are nullable.
        /// </summary>
        private static JsonPropertyInfo[] CreateLeaseProperties(JsonSerializerOptions options)
        {
            JsonPropertyInfoValues<DateTimeOffset> values = new JsonPropertyInfoValues<DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(LeaseDetails),
                Converter = null,
                Getter = (object obj) => ((LeaseDetails)obj).LeaseEndsAt,
                Setter = delegate(object obj, DateTimeOffset value)
                {
                    throw new InvalidOperationException(StringTable.ResourceString628());
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = StringTable.ResourceString90(),
                JsonPropertyName = null
            };
            JsonPropertyInfoValues<string> values2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(LeaseDetails),
                Converter = null,
                Getter = (object obj) => ((LeaseDetails)obj).EntitlementType,
                Setter = delegate(object obj, string? value)
                {
                    throw new InvalidOperationException(StringTable.ResourceString628());
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = StringTable.ResourceString91(),
                JsonPropertyName = null
            };
            JsonPropertyInfoValues<bool> values3 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(LeaseDetails),
                Converter = null,
                Getter = (object obj) => ((LeaseDetails)obj).ShouldStop,
                Setter = delegate(object obj, bool value)
                {
                    throw new InvalidOperationException(StringTable.ResourceString628());
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = StringTable.ResourceString92(),
                JsonPropertyName = null
            };
            JsonPropertyInfoValues<long> values4 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(LeaseDetails),
                Converter = null,
                Getter = (object obj) => ((LeaseDetails)obj).RemainingSeconds,
                Setter = delegate(object obj, long value)
                {
                    throw new InvalidOperationException(StringTable.ResourceString628());
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = StringTable.ResourceString80(),
                JsonPropertyName = null
            };
            JsonPropertyInfoValues<string> values5 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(LeaseDetails),
                Converter = null,
                Getter = (object obj) => ((LeaseDetails)obj).StopReason,
                Setter = delegate(object obj, string? value)
                {
                    throw new InvalidOperationException(StringTable.ResourceString628());
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = StringTable.ResourceString93(),
                JsonPropertyName = null
            };
            return new JsonPropertyInfo[5]
            {
            JsonMetadataServices.CreatePropertyInfo(options, values),
            JsonMetadataServices.CreatePropertyInfo(options, values2),
            JsonMetadataServices.CreatePropertyInfo(options, values3),
            JsonMetadataServices.CreatePropertyInfo(options, values4),
            JsonMetadataServices.CreatePropertyInfo(options, values5)
            };
        }

        /// <summary>
        /// Writes a LeaseDetails in the order LeaseEndsAt, EntitlementType, ShouldStop,
        /// RemainingSeconds, StopReason. A null lease becomes JSON null. A null EntitlementType or
        /// StopReason is written as a JSON null rather than dropped, so a non-null lease always has
        /// five members.
        /// </summary>
        private void WriteLease(Utf8JsonWriter writer, LeaseDetails? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(EncodedName57, value.LeaseEndsAt);
            writer.WriteString(EncodedName58, value.EntitlementType);
            writer.WriteBoolean(EncodedName59, value.ShouldStop);
            // RemainingSeconds is a long written with WriteNumber, so a value such as 90 appears
            // as the bare number 90, not a quoted string.
            writer.WriteNumber(EncodedName47, value.RemainingSeconds);
            writer.WriteString(EncodedName60, value.StopReason);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Positions 0 to 4 match args[0] to args[4] in the LeaseDetails creator: LeaseEndsAt,
        /// EntitlementType, ShouldStop, RemainingSeconds, StopReason. Swapping the positions of the
        /// two string entries would still compile, but the values read for EntitlementType and
        /// StopReason would trade places.
        /// </summary>
        private static JsonParameterInfoValues[] LeaseConstructorParameters()
        {
            return new JsonParameterInfoValues[5]
            {
            new JsonParameterInfoValues
            {
                Name = StringTable.ResourceString90(),
                ParameterType = typeof(DateTimeOffset),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = default(DateTimeOffset)
            },
            new JsonParameterInfoValues
            {
                Name = StringTable.ResourceString91(),
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new JsonParameterInfoValues
            {
                Name = StringTable.ResourceString92(),
                ParameterType = typeof(bool),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = false
            },
            new JsonParameterInfoValues
            {
                Name = StringTable.ResourceString80(),
                ParameterType = typeof(long),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = 0L
            },
            new JsonParameterInfoValues
            {
                Name = StringTable.ResourceString93(),
                ParameterType = typeof(string),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null
            }
            };
        }

        /// <summary>
        /// Returns the StartAdmissionRequest metadata, looked up through Options.GetTypeInfo on
        /// first access and kept in sessionListTypeInfo.
        /// </summary>
        public JsonTypeInfo<StartAdmissionRequest> SamplingAdmissionStartRequest
        {
            get
            {
                return sessionListTypeInfo ?? (JsonTypeInfo<StartAdmissionRequest>)(sessionListTypeInfo = (JsonTypeInfo<StartAdmissionRequest>)Options.GetTypeInfo(typeof(StartAdmissionRequest)));
            }
        }
    }
}
