/*
 * Converts between the IosHelperTransportMessage record and the generated protobuf Envelope, in
 * both directions. CreateProtoEnvelope picks the single payload that Kind names, throws if that
 * property is null, and hands it to a private To* converter. MapProtoEnvelope switches on the
 * envelope's PayloadCase and rebuilds the record through From* converters or inline constructors.
 * Both directions keep the same conventions so a record survives a round trip. Null strings are
 * written as empty and read back as null, empty repeated and map fields are read back as null, and
 * enums travel as their names.
 */
namespace ZalvaRel.Contracts.Messages;

using ZalvaRel.Contracts.Resources;
using Google.Protobuf;
using ProtoEnvelope = ZalvaRel.Contracts.iOS.Protocol.Proto.Envelope;
using ProtoGpuSemanticCounter = ZalvaRel.Contracts.iOS.Protocol.Proto.GpuSemanticCounter;
using ProtoScreenshotNotification = ZalvaRel.Contracts.iOS.Protocol.Proto.ScreenshotNotification;
using ProtoScreenshotRequest = ZalvaRel.Contracts.iOS.Protocol.Proto.ScreenshotRequest;
using ProtoScreenshotStopRequest = ZalvaRel.Contracts.iOS.Protocol.Proto.ScreenshotStopRequest;
using ProtoSampleNotification = ZalvaRel.Contracts.iOS.Protocol.Proto.SampleNotification;
using ProtoStatusNotification = ZalvaRel.Contracts.iOS.Protocol.Proto.StatusNotification;
using ProtoUnityCustomMetricPoint = ZalvaRel.Contracts.iOS.Protocol.Proto.UnityCustomMetricPoint;

public static class IosProtobufWireMapper
{
    /// <summary>
    /// Every branch stamps ProtocolVersion 1 and sets exactly one payload field of the envelope, so
    /// the receiver can dispatch on PayloadCase alone.
    /// </summary>
    public static ProtoEnvelope CreateProtoEnvelope(IosHelperTransportMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        // Each payload-bearing kind demands its matching property and throws
        // InvalidOperationException when it is null. Error is the exception: it has no payload
        // object and takes Fatal, Code and Message from the record itself. A null Code or Message
        // is written as an empty string because protobuf string fields cannot hold null. Any kind
        // without a branch reaches the default arm, which formats the kind into the exception
        // text.
        return message.Kind switch
        {
            IosHelperStreamMessageKind.Sample => new ProtoEnvelope
            {
                ProtocolVersion = 1,
                SampleNotification = ToProtoSample(message.Sample ?? throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1327454120)))
            },
            IosHelperStreamMessageKind.Status => new ProtoEnvelope
            {
                ProtocolVersion = 1,
                StatusNotification = ToProtoStatus(message.Status ?? throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1490527586)))
            },
            IosHelperStreamMessageKind.Error => new ProtoEnvelope
            {
                ProtocolVersion = 1,
                ErrorNotification = new ZalvaRel.Contracts.iOS.Protocol.Proto.ErrorNotification
                {
                    Fatal = message.Fatal,
                    Code = message.Code ?? string.Empty,
                    Message = message.Message ?? string.Empty
                }
            },
            IosHelperStreamMessageKind.Screenshot => new ProtoEnvelope
            {
                ProtocolVersion = 1,
                ScreenshotNotification = ToProtoScreenshot(message.Screenshot ?? throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1684862967)))
            },
            IosHelperStreamMessageKind.ScreenshotRequest => new ProtoEnvelope
            {
                ProtocolVersion = 1,
                ScreenshotRequest = ToProtoScreenshotRequest(message.ScreenshotRequest ?? throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1340932752)))
            },
            IosHelperStreamMessageKind.ScreenshotStop => new ProtoEnvelope
            {
                ProtocolVersion = 1,
                ScreenshotStopRequest = ToProtoScreenshotStopRequest(message.ScreenshotStopRequest ?? throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1604834890)))
            },
            _ => throw new InvalidOperationException(string.Format(System.Globalization.CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1414160408), message.Kind))
        };
    }

    /// <summary>
    /// ProtocolVersion is not read here, so every version is mapped alike. An envelope whose
    /// payload is unset, or carries a case with no arm, reaches the default arm and throws with the
    /// case formatted into the text.
    /// </summary>
    public static IosHelperTransportMessage MapProtoEnvelope(ProtoEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);

        // In the status arm, Provider and Phase are copied as they are and only Message is
        // normalized. In the error arm, Code and Message become null when empty or whitespace,
        // which undoes the empty-string substitution done by CreateProtoEnvelope.
        return envelope.PayloadCase switch
        {
            ProtoEnvelope.PayloadOneofCase.SampleNotification => new IosHelperTransportMessage(
                IosHelperStreamMessageKind.Sample,
                Sample: FromProtoSample(envelope.SampleNotification)),
            ProtoEnvelope.PayloadOneofCase.StatusNotification => new IosHelperTransportMessage(
                IosHelperStreamMessageKind.Status,
                Status: new IosHelperStatusPayload(
                    envelope.StatusNotification.Provider,
                    envelope.StatusNotification.Phase,
                    string.IsNullOrWhiteSpace(envelope.StatusNotification.Message) ? null : envelope.StatusNotification.Message)),
            ProtoEnvelope.PayloadOneofCase.ErrorNotification => new IosHelperTransportMessage(
                IosHelperStreamMessageKind.Error,
                Fatal: envelope.ErrorNotification.Fatal,
                Code: string.IsNullOrWhiteSpace(envelope.ErrorNotification.Code) ? null : envelope.ErrorNotification.Code,
                Message: string.IsNullOrWhiteSpace(envelope.ErrorNotification.Message) ? null : envelope.ErrorNotification.Message),
            ProtoEnvelope.PayloadOneofCase.ScreenshotNotification => new IosHelperTransportMessage(
                IosHelperStreamMessageKind.Screenshot,
                Screenshot: FromProtoScreenshot(envelope.ScreenshotNotification)),
            ProtoEnvelope.PayloadOneofCase.ScreenshotRequest => new IosHelperTransportMessage(
                IosHelperStreamMessageKind.ScreenshotRequest,
                ScreenshotRequest: FromProtoScreenshotRequest(envelope.ScreenshotRequest)),
            ProtoEnvelope.PayloadOneofCase.ScreenshotStopRequest => new IosHelperTransportMessage(
                IosHelperStreamMessageKind.ScreenshotStop,
                ScreenshotStopRequest: new ScreenshotStopRequest(envelope.ScreenshotStopRequest.SessionId)),
            _ => throw new InvalidOperationException(string.Format(System.Globalization.CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1470026632), envelope.PayloadCase))
        };
    }

    /// <summary>
    /// Mode, Kind and Format go out as enum names through ToString. A value with no defined name is
    /// written as its number in digits, and FromProtoScreenshotRequest can still parse that string.
    /// </summary>
    private static ProtoScreenshotRequest ToProtoScreenshotRequest(ScreenshotRequest request)
    {
        return new ProtoScreenshotRequest
        {
            SessionId = request.SessionId,
            Mode = request.Mode.ToString(),
            IntervalMs = request.IntervalMs,
            Kind = request.Kind.ToString(),
            Format = request.Format.ToString(),
            Quality = request.Quality,
            MaxLongEdge = request.MaxLongEdge
        };
    }

    /// <summary>
    /// The stop request carries only the session id. The reverse direction builds its record inline
    /// in MapProtoEnvelope.
    /// </summary>
    private static ProtoScreenshotStopRequest ToProtoScreenshotStopRequest(ScreenshotStopRequest request)
    {
        return new ProtoScreenshotStopRequest
        {
            SessionId = request.SessionId
        };
    }

    private static ProtoScreenshotNotification ToProtoScreenshot(ScreenshotNotification screenshot)
    {
        // Raw ImageBytes wins when present. Otherwise ImageBase64 is decoded, and a null or
        // whitespace string yields an empty image. Text that is not valid base64 makes
        // Convert.FromBase64String throw a FormatException, which escapes CreateProtoEnvelope.
        var imageBytes = screenshot.ImageBytes
            ?? (string.IsNullOrWhiteSpace(screenshot.ImageBase64) ? Array.Empty<byte>() : Convert.FromBase64String(screenshot.ImageBase64));

        // ByteString.CopyFrom takes a copy of the bytes, so later changes to the source array do
        // not reach the envelope. Null Error is written as empty and read back as null by
        // FromProtoScreenshot.
        return new ProtoScreenshotNotification
        {
            SessionId = screenshot.SessionId,
            DeviceId = screenshot.DeviceId,
            TimestampUnixMs = screenshot.TimestampUnixMs,
            RelativeMs = screenshot.RelativeMs,
            Format = screenshot.Format.ToString(),
            Kind = screenshot.Kind.ToString(),
            MaxLongEdge = screenshot.MaxLongEdge,
            Error = screenshot.Error ?? string.Empty,
            ImageData = ByteString.CopyFrom(imageBytes)
        };
    }

    /// <summary>
    /// Copies the scalar fields, with nullable strings written as empty. The collection fields are
    /// then filled one block at a time below. A null collection is skipped, which leaves the
    /// protobuf field empty. FromProtoSample reads an empty field back as null, so null and empty
    /// collections cannot be told apart after a round trip.
    /// </summary>
    private static ProtoSampleNotification ToProtoSample(SampleNotification sample)
    {
        var proto = new ProtoSampleNotification
        {
            SessionId = sample.SessionId,
            DeviceId = sample.DeviceId,
            AppPid = sample.AppPid,
            Fps = sample.Fps,
            FrameTimeMs = sample.FrameTimeMs,
            CpuProcessPercent = sample.CpuProcessPercent,
            CpuTotalPercent = sample.CpuTotalPercent,
            GpuBackend = sample.GpuBackend,
            MemoryPssKb = sample.MemoryPssKb,
            MemoryJavaKb = sample.MemoryJavaKb,
            MemoryNativeKb = sample.MemoryNativeKb,
            GpuUsagePercent = sample.GpuUsagePercent,
            GpuFreqKhz = sample.GpuFreqKhz,
            GpuModel = sample.GpuModel ?? string.Empty,
            CpuTemperatureCelsius = sample.CpuTemperatureCelsius,
            GpuTemperatureCelsius = sample.GpuTemperatureCelsius,
            MemoryRssKb = sample.MemoryRssKb,
            MemorySwapKb = sample.MemorySwapKb,
            MemoryUssKb = sample.MemoryUssKb,
            MemoryVirtualKb = sample.MemoryVirtualKb,
            TimestampUnixMs = sample.TimestampUnixMs,
            RelativeMs = sample.RelativeMs,
            NetworkSendKbPerS = sample.NetworkSendKbPerSecond,
            NetworkRecvKbPerS = sample.NetworkReceiveKbPerSecond,
            DiskReadBytesPerS = sample.DiskReadBytesPerSecond,
            DiskWriteBytesPerS = sample.DiskWriteBytesPerSecond,
            CpuEnergy = sample.CpuEnergy,
            GpuEnergy = sample.GpuEnergy,
            NetworkEnergy = sample.NetworkEnergy,
            LocationEnergy = sample.LocationEnergy,
            DisplayEnergy = sample.DisplayEnergy,
            OverheadEnergy = sample.OverheadEnergy,
            Wakeups = sample.Wakeups,
            ContextSwitches = sample.ContextSwitches,
            ThermalStatus = sample.ThermalStatus,
            BatteryTemperatureCelsius = sample.BatteryTemperatureCelsius,
            MemoryAvailableKb = sample.MemoryAvailableKb,
            ActivitytraceFaultText = sample.ActivityTraceFaultText ?? string.Empty,
            BridgeStderrPreviewText = sample.BridgeStderrPreviewText ?? string.Empty,
            UnityCustomLabel = sample.UnityCustomLabel ?? string.Empty
        };

        // The generated repeated fields already exist and start empty. AddRange therefore appends
        // into them rather than replacing them.
        if (sample.CpuCorePercents != null)
        {
            proto.CpuCorePercents.AddRange(sample.CpuCorePercents);
        }

        if (sample.CpuCoreFreqKhz != null)
        {
            proto.CpuCoreFreqKhz.AddRange(sample.CpuCoreFreqKhz);
        }

        if (sample.GpuCounters != null)
        {
            foreach (var counter in sample.GpuCounters)
            {
                // Writing through the map indexer overwrites rather than throws if a key was
                // already set. Each key from the source dictionary ends up with its value.
                proto.GpuCounters[counter.Key] = counter.Value;
            }
        }

        if (sample.GpuSemanticCounters != null)
        {
            // Each semantic counter is copied field by field into a new protobuf message, keeping
            // its order in the sequence.
            proto.GpuSemanticCounters.AddRange(sample.GpuSemanticCounters.Select(counter => new ProtoGpuSemanticCounter
            {
                Category = counter.Category,
                DisplayName = counter.DisplayName,
                Value = counter.Value,
                Unit = counter.Unit,
                MetricKey = counter.MetricKey,
                RawCounter = counter.RawCounter,
                Status = counter.Status
            }));
        }

        if (sample.CpuCoreGovernors != null)
        {
            proto.CpuCoreGovernors.AddRange(sample.CpuCoreGovernors);
        }

        if (sample.MemoryPssBreakdownKb != null)
        {
            foreach (var entry in sample.MemoryPssBreakdownKb)
            {
                // The PSS and detail breakdown maps are copied entry by entry, in the same way as
                // the GPU counters.
                proto.MemoryPssBreakdownKb[entry.Key] = entry.Value;
            }
        }

        if (sample.MemoryDetailBreakdownKb != null)
        {
            foreach (var entry in sample.MemoryDetailBreakdownKb)
            {
                proto.MemoryDetailBreakdownKb[entry.Key] = entry.Value;
            }
        }

        if (sample.FrameTimesMsX10 != null)
        {
            // Protobuf has no 16-bit integer type, so each frame time is widened to int here.
            // FromProtoSample casts each one back to short.
            proto.FrameTimesMsX10.AddRange(sample.FrameTimesMsX10.Select(value => (int)value));
        }

        if (sample.FramePresentUnixMs != null)
        {
            // Present timestamps are appended in order, so they stay aligned index for index with
            // FrameTimesMsX10 when both are filled.
            proto.FramePresentUnixMs.AddRange(sample.FramePresentUnixMs);
        }

        if (sample.UnityCustomMetrics != null)
        {
            // Unity custom metric points are copied field by field, and notes are appended as they
            // are.
            proto.UnityCustomMetrics.AddRange(sample.UnityCustomMetrics.Select(metric => new ProtoUnityCustomMetricPoint
            {
                Category = metric.Category,
                Key = metric.Key,
                Type = metric.Type,
                Aggregate = metric.Aggregate,
                Value = metric.Value
            }));
        }

        if (sample.UnityCustomNotes != null)
        {
            proto.UnityCustomNotes.AddRange(sample.UnityCustomNotes);
        }

        // The returned message holds copies of the sample's collection contents, not references to
        // the sample's own collections.
        return proto;
    }

    /// <summary>
    /// Provider and Phase are assigned as they are, and only a null Message is replaced by an empty
    /// string.
    /// </summary>
    private static ProtoStatusNotification ToProtoStatus(IosHelperStatusPayload status)
    {
        return new ProtoStatusNotification
        {
            Provider = status.Provider,
            Phase = status.Phase,
            Message = status.Message ?? string.Empty
        };
    }

    private static ScreenshotRequest FromProtoScreenshotRequest(ProtoScreenshotRequest request)
    {
        // Enum names are parsed case-insensitively, and numeric strings are also accepted. A name
        // that fails to parse falls back to the enum's default value instead of throwing. For
        // example, a Mode of "bogus" yields default(ScreenshotMode).
        return new ScreenshotRequest(
            request.SessionId,
            Enum.TryParse<ScreenshotMode>(request.Mode, true, out var mode) ? mode : default,
            request.IntervalMs,
            Enum.TryParse<ScreenshotKind>(request.Kind, true, out var kind) ? kind : default,
            Enum.TryParse<ScreenshotImageFormat>(request.Format, true, out var format) ? format : default,
            request.Quality,
            request.MaxLongEdge);
    }

    private static ScreenshotNotification FromProtoScreenshot(ProtoScreenshotNotification screenshot)
    {
        // Image bytes arrive re-encoded as a base64 string, and an empty payload gives null. The
        // final constructor argument is passed as null. Format and Kind use the same lenient,
        // case-insensitive parse with a default fallback as requests.
        return new ScreenshotNotification(
            screenshot.SessionId,
            screenshot.DeviceId,
            screenshot.TimestampUnixMs,
            screenshot.RelativeMs,
            screenshot.ImageData.Length == 0 ? null : Convert.ToBase64String(screenshot.ImageData.ToByteArray()),
            Enum.TryParse<ScreenshotImageFormat>(screenshot.Format, true, out var format) ? format : default,
            Enum.TryParse<ScreenshotKind>(screenshot.Kind, true, out var kind) ? kind : default,
            screenshot.MaxLongEdge,
            string.IsNullOrWhiteSpace(screenshot.Error) ? null : screenshot.Error,
            null);
    }

    /// <summary>
    /// Reverses ToProtoSample. Each empty repeated or map field becomes null, and every other
    /// collection is copied into a fresh array or dictionary.
    /// </summary>
    private static SampleNotification FromProtoSample(ProtoSampleNotification sample)
    {
        // Dictionaries are rebuilt with StringComparer.Ordinal, so later key lookups are
        // case-sensitive and culture-independent. One constructor argument between
        // FramePresentUnixMs and the fault text is always null. Blank strings such as GpuModel and
        // the fault and stderr texts become null. Frame times are narrowed from int back to short.
        return new SampleNotification(
            sample.SessionId,
            sample.DeviceId,
            sample.AppPid,
            sample.Fps,
            sample.FrameTimeMs,
            sample.CpuProcessPercent,
            sample.CpuTotalPercent,
            sample.GpuBackend,
            sample.MemoryPssKb,
            sample.MemoryJavaKb,
            sample.MemoryNativeKb,
            sample.CpuCorePercents.Count == 0 ? null : sample.CpuCorePercents.ToArray(),
            sample.CpuCoreFreqKhz.Count == 0 ? null : sample.CpuCoreFreqKhz.ToArray(),
            sample.GpuUsagePercent,
            sample.GpuFreqKhz,
            sample.GpuCounters.Count == 0 ? null : new Dictionary<string, double>(sample.GpuCounters, StringComparer.Ordinal),
            sample.GpuSemanticCounters.Count == 0
                ? null
                : sample.GpuSemanticCounters
                    .Select(counter => new GpuSemanticCounter(
                        counter.Category,
                        counter.DisplayName,
                        counter.Value,
                        counter.Unit,
                        counter.MetricKey,
                        counter.RawCounter,
                        counter.Status))
                    .ToArray(),
            string.IsNullOrWhiteSpace(sample.GpuModel) ? null : sample.GpuModel,
            sample.CpuCoreGovernors.Count == 0 ? null : sample.CpuCoreGovernors.ToArray(),
            sample.CpuTemperatureCelsius,
            sample.GpuTemperatureCelsius,
            sample.MemoryRssKb,
            sample.MemorySwapKb,
            sample.MemoryPssBreakdownKb.Count == 0 ? null : new Dictionary<string, int>(sample.MemoryPssBreakdownKb, StringComparer.Ordinal),
            sample.MemoryUssKb,
            sample.MemoryVirtualKb,
            sample.MemoryDetailBreakdownKb.Count == 0 ? null : new Dictionary<string, int>(sample.MemoryDetailBreakdownKb, StringComparer.Ordinal),
            sample.TimestampUnixMs,
            sample.RelativeMs,
            sample.NetworkSendKbPerS,
            sample.NetworkRecvKbPerS,
            sample.DiskReadBytesPerS,
            sample.DiskWriteBytesPerS,
            sample.CpuEnergy,
            sample.GpuEnergy,
            sample.NetworkEnergy,
            sample.LocationEnergy,
            sample.DisplayEnergy,
            sample.OverheadEnergy,
            sample.Wakeups,
            sample.ContextSwitches,
            sample.ThermalStatus,
            sample.BatteryTemperatureCelsius,
            sample.MemoryAvailableKb,
            sample.FrameTimesMsX10.Count == 0 ? null : sample.FrameTimesMsX10.Select(value => (short)value).ToArray(),
            sample.FramePresentUnixMs.Count == 0 ? null : sample.FramePresentUnixMs.ToArray(),
            null,
            string.IsNullOrWhiteSpace(sample.ActivitytraceFaultText) ? null : sample.ActivitytraceFaultText,
            string.IsNullOrWhiteSpace(sample.BridgeStderrPreviewText) ? null : sample.BridgeStderrPreviewText,
            sample.UnityCustomMetrics.Count == 0
                ? null
                : sample.UnityCustomMetrics
                    .Select(metric => new UnityCustomMetricPoint(
                        metric.Category,
                        metric.Key,
                        metric.Type,
                        metric.Aggregate,
                        metric.Value))
                    .ToArray(),
            string.IsNullOrWhiteSpace(sample.UnityCustomLabel) ? null : sample.UnityCustomLabel,
            sample.UnityCustomNotes.Count == 0 ? null : sample.UnityCustomNotes.ToArray());
    }
}
