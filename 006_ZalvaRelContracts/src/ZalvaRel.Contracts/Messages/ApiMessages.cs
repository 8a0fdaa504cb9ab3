/*
 * Defines the JSON wire records exchanged with the API: custom metric points, a device capability
 * snapshot, GPU counters, a hello reply and iOS helper status payloads. Most records are
 * positional, with snake_case names fixed by JsonPropertyName. CapabilitySnapshot checks its
 * required strings as they are set. The converter maps IosHelperStreamMessageKind to and from
 * string tokens looked up in ClientInvariantResourceRuntime, and reading and writing use the same
 * resource keys for each kind.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.Contracts.Messages;

/// <summary>
/// One custom metric sample; the record does no checks, so any string or double, including NaN,
/// passes through unchanged.
/// </summary>
public sealed record UnityCustomMetricPoint(
    [property: JsonPropertyName("category")]
    string Category,
    [property: JsonPropertyName("key")]
    string Key,
    [property: JsonPropertyName("type")]
    string Type,
    [property: JsonPropertyName("aggregate")]
    string Aggregate,
    [property: JsonPropertyName("value")]
    double Value);

/// <summary>
/// Snapshot of a device's capabilities. JsonRequired makes deserialization fail when a property is
/// absent, while the init accessors reject a property that is present but null.
/// </summary>
public sealed record CapabilitySnapshot
{
    /// <summary>
    /// The null! initializers silence nullable warnings; the init accessors below assign these
    /// fields whenever the properties are set.
    /// </summary>
    private string deviceId = null!;
    private string androidVersion = null!;
    private string abi = null!;
    private string gpuBackend = null!;
    private string? gpuModel;
    private string memoryProvider = null!;
    private string fpsProvider = null!;
    private string status = null!;

    [JsonPropertyName("device_id")]
    [JsonRequired]
    public string DeviceId
    {
        get => deviceId;
        // Each resource key passed to Required gives the property name used in the error message.
        init => deviceId = Required(value, ClientInvariantResourceRuntime.Get(1561885773));
    }

    [JsonPropertyName("android_version")]
    [JsonRequired]
    public string AndroidVersion
    {
        get => androidVersion;
        init => androidVersion = Required(value, ClientInvariantResourceRuntime.Get(1698618712));
    }

    [JsonPropertyName("abi")]
    [JsonRequired]
    public string Abi
    {
        get => abi;
        init => abi = Required(value, ClientInvariantResourceRuntime.Get(1413089394));
    }

    [JsonPropertyName("gpu_backend")]
    [JsonRequired]
    public string GpuBackend
    {
        get => gpuBackend;
        init => gpuBackend = Required(value, ClientInvariantResourceRuntime.Get(1384023062));
    }

    [JsonPropertyName("gpu_model")]
    public string? GpuModel
    {
        get => gpuModel;
        // Unlike the required strings, this optional value is normalized: null, empty or
        // whitespace becomes null, and anything else is trimmed, so " Adreno " is stored as
        // "Adreno".
        init => gpuModel = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    [JsonPropertyName("memory_provider")]
    [JsonRequired]
    public string MemoryProvider
    {
        get => memoryProvider;
        init => memoryProvider = Required(value, ClientInvariantResourceRuntime.Get(1310714630));
    }

    [JsonPropertyName("fps_provider")]
    [JsonRequired]
    public string FpsProvider
    {
        get => fpsProvider;
        init => fpsProvider = Required(value, ClientInvariantResourceRuntime.Get(1603311504));
    }

    /// <summary>
    /// Has no init check, so zero or negative values are accepted as long as the property appears
    /// in the JSON.
    /// </summary>
    [JsonPropertyName("timestamp_unix_ms")]
    [JsonRequired]
    public long TimestampUnixMs
    {
        get;
        init;
    }

    [JsonPropertyName("status")]
    [JsonRequired]
    public string Status
    {
        get => status;
        init => status = Required(value, ClientInvariantResourceRuntime.Get(1613042152));
    }

    /// <summary>
    /// Returns the value unchanged when it is not null, so empty and whitespace strings pass. A
    /// null throws JsonException, with the message built from a resource format string and the
    /// property name.
    /// </summary>
    private static string Required(string? value, string propertyName)
    {
        return value ?? throw new JsonException(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1682078830), propertyName));
    }
}

/// <summary>
/// One GPU counter with its display and unit metadata; status is free text and is not checked.
/// </summary>
public sealed record GpuSemanticCounter(
    [property: JsonPropertyName("category")]
    string Category,
    [property: JsonPropertyName("display_name")]
    string DisplayName,
    [property: JsonPropertyName("value")]
    double Value,
    [property: JsonPropertyName("unit")]
    string Unit,
    [property: JsonPropertyName("metric_key")]
    string MetricKey,
    [property: JsonPropertyName("raw_counter")]
    string RawCounter,
    [property: JsonPropertyName("status")]
    string Status);

/// <summary>
/// Reply to the hello exchange, carrying the device id and a status string without validation.
/// </summary>
public sealed record HelloResponse(
    [property: JsonPropertyName("device_id")]
    string DeviceId,
    [property: JsonPropertyName("status")]
    string Status);

/// <summary>
/// Status payload for the iOS helper stream; all three fields are plain strings with no checks.
/// </summary>
public sealed record IosHelperStatusPayload(
    [property: JsonPropertyName("provider")]
    string Provider,
    [property: JsonPropertyName("phase")]
    string Phase,
    [property: JsonPropertyName("message")]
    string Message);

/// <summary>
/// Maps each enum member to a single string token. Read accepts exactly the tokens that Write emits
/// for the six listed members.
/// </summary>
internal sealed class IosHelperStreamMessageKindJsonConverter : JsonConverter<IosHelperStreamMessageKind>
{
    public override IosHelperStreamMessageKind Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // GetString returns null for a JSON null token and throws for tokens that are not strings.
        string? value = reader.GetString();
        // The input is lowercased with invariant rules before comparison, so mixed-case input
        // matches only when the resource token is itself lowercase. A null value reaches the
        // default arm and throws.
        return value?.ToLowerInvariant() switch
        {
            string kind when kind == ClientInvariantResourceRuntime.Get(1606650531) => IosHelperStreamMessageKind.Sample,
            string kind when kind == ClientInvariantResourceRuntime.Get(1613042152) => IosHelperStreamMessageKind.Status,
            string kind when kind == ClientInvariantResourceRuntime.Get(1655265044) => IosHelperStreamMessageKind.Error,
            string kind when kind == ClientInvariantResourceRuntime.Get(1527078644) => IosHelperStreamMessageKind.Screenshot,
            string kind when kind == ClientInvariantResourceRuntime.Get(1313533778) => IosHelperStreamMessageKind.ScreenshotRequest,
            string kind when kind == ClientInvariantResourceRuntime.Get(1482543723) => IosHelperStreamMessageKind.ScreenshotStop,
            _ => throw new JsonException(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1454777677), value))
        };
    }

    public override void Write(
        Utf8JsonWriter writer,
        IosHelperStreamMessageKind value,
        JsonSerializerOptions options)
    {
        // An enum value outside the six named members, such as a cast integer, reaches the default
        // arm and throws rather than writing a number.
        writer.WriteStringValue(value switch
        {
            IosHelperStreamMessageKind.Sample => ClientInvariantResourceRuntime.Get(1606650531),
            IosHelperStreamMessageKind.Status => ClientInvariantResourceRuntime.Get(1613042152),
            IosHelperStreamMessageKind.Error => ClientInvariantResourceRuntime.Get(1655265044),
            IosHelperStreamMessageKind.Screenshot => ClientInvariantResourceRuntime.Get(1527078644),
            IosHelperStreamMessageKind.ScreenshotRequest => ClientInvariantResourceRuntime.Get(1313533778),
            IosHelperStreamMessageKind.ScreenshotStop => ClientInvariantResourceRuntime.Get(1482543723),
            _ => throw new JsonException(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1454777677), value))
        });
    }
}
