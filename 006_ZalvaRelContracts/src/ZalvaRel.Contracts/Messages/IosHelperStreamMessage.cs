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
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ScreenshotMode { Single, Continuous }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ScreenshotKind { Timeline, Preview }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ScreenshotImageFormat { Png, Jpeg }
