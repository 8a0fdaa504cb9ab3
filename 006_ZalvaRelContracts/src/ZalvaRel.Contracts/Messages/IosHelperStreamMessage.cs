/*
 * Defines the enums for iOS helper stream messages and screenshot options, and serializes each one
 * to JSON as names rather than numbers.
 */
using System;
using System.Text.Json.Serialization;

namespace ZalvaRel.Contracts.Messages;

[JsonConverter(typeof(JsonStringEnumConverter<IosHelperStreamMessageKind>))]
public enum IosHelperStreamMessageKind
{
    Sample,
    Status,
    Error,
    Screenshot,
    ScreenshotRequest,
    ScreenshotStop,
    /// <summary>
    /// ComponentLog has Error's value, so both names are one member on the wire.
    /// </summary>
    ComponentLog = Error,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ScreenshotMode { Single, Continuous, Manual = Single, Live = Continuous }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ScreenshotKind { Timeline, Preview, FullDisplay, Device = FullDisplay, AppWindow, Unknown }

/// <summary>
/// Unknown equals Unspecified, so either name gives the same value.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ScreenshotImageFormat { Png, Jpeg, Unspecified, Unknown = Unspecified }
