/*
 * Defines the JSON messages for screenshot capture: a request that starts capture for a session, a
 * stop request that names that session, and a notification that carries one encoded image. Each
 * property is serialized under the snake_case name given by JsonPropertyName.
 */
namespace ZalvaRel.Contracts.Messages;

using System.Text.Json.Serialization;

/// <summary>
/// The optional parameters take their listed defaults when omitted in C#. For example, new
/// ScreenshotRequest(id, mode) yields IntervalMs 3000, Timeline, Png and Quality 100.
/// </summary>
public sealed record ScreenshotRequest(
    [property: JsonPropertyName("session_id")] string SessionId,
    [property: JsonPropertyName("mode")] ScreenshotMode Mode,
    [property: JsonPropertyName("interval_ms")] int IntervalMs = 3000,
    [property: JsonPropertyName("kind")] ScreenshotKind Kind = ScreenshotKind.Timeline,
    [property: JsonPropertyName("format")] ScreenshotImageFormat Format = ScreenshotImageFormat.Png,
    [property: JsonPropertyName("quality")] int Quality = 100,
    [property: JsonPropertyName("max_long_edge")] int MaxLongEdge = 0);

/// <summary>
/// Carries only the session id and no other capture settings.
/// </summary>
public sealed record ScreenshotStopRequest([property: JsonPropertyName("session_id")] string SessionId);

/// <summary>
/// Image data travels as image_base64. ImageBytes has JsonIgnore, so it never appears in the JSON.
/// </summary>
public sealed record ScreenshotNotification(
    [property: JsonPropertyName("session_id")] string SessionId,
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("timestamp_unix_ms")] long TimestampUnixMs,
    [property: JsonPropertyName("relative_ms")] long RelativeMs,
    [property: JsonPropertyName("image_base64")] string ImageBase64,
    [property: JsonPropertyName("format")] ScreenshotImageFormat Format = ScreenshotImageFormat.Png,
    [property: JsonPropertyName("kind")] ScreenshotKind Kind = ScreenshotKind.Timeline,
    [property: JsonPropertyName("max_long_edge")] int MaxLongEdge = 0,
    [property: JsonPropertyName("error")] string? Error = null,
    [property: JsonIgnore] byte[]? ImageBytes = null);
