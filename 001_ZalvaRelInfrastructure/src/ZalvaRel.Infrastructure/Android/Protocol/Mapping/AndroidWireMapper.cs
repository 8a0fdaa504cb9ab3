/*
 * Converts between the contract messages used by the rest of the program and the protobuf Envelope
 * exchanged with the Android agent. The Create methods build outgoing requests, each stamping
 * protocol version 1 and the caller's session id and setting exactly one payload. The Map methods
 * copy incoming envelopes into contract records, turning empty repeated fields, empty maps and
 * blank strings into null; the hello response becomes a JSON line instead of a record.
 */
using System.Text.Json;
using Google.Protobuf;
using ZalvaRel.Contracts.Messages;
using ProtoEnvelope = ZalvaRel.Infrastructure.Android.Protocol.Proto.Envelope;
using ProtoSampleNotification = ZalvaRel.Infrastructure.Android.Protocol.Proto.SampleNotification;
using ProtoScreenshotNotification = ZalvaRel.Infrastructure.Android.Protocol.Proto.ScreenshotNotification;
using ProtoScreenshotRequest = ZalvaRel.Infrastructure.Android.Protocol.Proto.ScreenshotRequest;
using ProtoScreenshotStopRequest = ZalvaRel.Infrastructure.Android.Protocol.Proto.ScreenshotStopRequest;
using ProtoStartSessionRequest = ZalvaRel.Infrastructure.Android.Protocol.Proto.StartSessionRequest;
using ProtoStopSessionRequest = ZalvaRel.Infrastructure.Android.Protocol.Proto.StopSessionRequest;

namespace ZalvaRel.Infrastructure.Android.Protocol.Mapping;

/// <summary>
/// Maps between the Android agent's protobuf envelopes and the contract messages; the session id travels in the envelope.
/// </summary>
public static class AndroidWireMapper
{
    /// <summary>
    /// Written into every envelope this class creates; the Map methods neither read nor check the
    /// version of incoming envelopes.
    /// </summary>
    private const uint ProtocolVersion = 1;
    private const string HelloResponseKind = "HELLO_RSP";

    /// <summary>
    /// Turns the agent's hello response into the JSON hello line that <c>CapabilityParser</c> reads.
    /// </summary>
    public static string MapProtoHelloResponseToJsonLine(ProtoEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        // The guard has to come first: reading HelloResponse from an envelope holding another
        // payload gives null, and the exception message names the case that actually arrived.
        if (envelope.PayloadCase != ProtoEnvelope.PayloadOneofCase.HelloResponse)
        {
            throw new InvalidOperationException(envelope.PayloadCase.ToString());
        }

        var hello = envelope.HelloResponse;
        return JsonSerializer.Serialize(new AgentEnvelope<CapabilitySnapshot>(
            HelloResponseKind,
            new CapabilitySnapshot
            {
                DeviceId = hello.DeviceId,
                AndroidVersion = hello.AndroidVersion,
                Abi = hello.Abi,
                GpuBackend = hello.GpuBackend,
                GpuModel = hello.GpuModel,
                MemoryProvider = hello.MemoryProvider,
                FpsProvider = hello.FpsProvider,
                TimestampUnixMs = hello.TimestampUnixMs,
                Status = hello.Status,
            }));
    }

    public static ProtoEnvelope CreateProtoStartSessionEnvelope(
        string sessionId,
        string targetPackage,
        int cpuGpuIntervalMs,
        int memoryIntervalMs,
        int samplingFlags,
        IReadOnlyList<string>? adrenoCounterRequestSpecs = null,
        string? targetProcessName = null)
    {
        // A null process name is sent as an empty string, because Google.Protobuf string setters
        // throw ArgumentNullException on null; empty is also what the receiver reads when the
        // field is absent.
        var request = new ProtoStartSessionRequest
        {
            TargetPackage = targetPackage,
            CpuGpuIntervalMs = cpuGpuIntervalMs,
            MemoryIntervalMs = memoryIntervalMs,
            SamplingFlags = samplingFlags,
            TargetProcessName = targetProcessName ?? string.Empty,
        };
        // With null specs the repeated field stays empty, which on the wire is the same as an
        // empty list; AddRange copies the items, so later changes to the caller's list are not
        // sent.
        if (adrenoCounterRequestSpecs is not null)
        {
            request.AdrenoCounterRequestSpecs.AddRange(adrenoCounterRequestSpecs);
        }

        // Assigning StartSessionRequest selects it as the payload case; assigning any other
        // payload afterwards would replace it, because the payload is a oneof.
        return new ProtoEnvelope { ProtocolVersion = ProtocolVersion, SessionId = sessionId, StartSessionRequest = request };
    }

    public static ProtoEnvelope CreateProtoStopSessionEnvelope(string sessionId)
    {
        return new ProtoEnvelope { ProtocolVersion = ProtocolVersion, SessionId = sessionId, StopSessionRequest = new ProtoStopSessionRequest() };
    }

    public static ProtoEnvelope CreateProtoScreenshotRequestEnvelope(
        string sessionId,
        ScreenshotMode mode,
        int intervalMs,
        ScreenshotKind kind,
        ScreenshotImageFormat format,
        int quality,
        int maxLongEdge)
    {
        // The contract enums travel as their int values, so their numbering has to stay aligned
        // with what the agent expects.
        return new ProtoEnvelope
        {
            ProtocolVersion = ProtocolVersion,
            SessionId = sessionId,
            ScreenshotRequest = new ProtoScreenshotRequest
            {
                Mode = (int)mode,
                IntervalMs = intervalMs,
                Kind = (int)kind,
                Format = (int)format,
                Quality = quality,
                MaxLongEdge = maxLongEdge,
            },
        };
    }

    public static ProtoEnvelope CreateProtoScreenshotStopEnvelope(string sessionId)
    {
        return new ProtoEnvelope { ProtocolVersion = ProtocolVersion, SessionId = sessionId, ScreenshotStopRequest = new ProtoScreenshotStopRequest() };
    }

    public static SampleNotification MapProtoSampleNotification(ProtoEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        // There is no payload check here: the caller must pass an envelope whose payload is a
        // sample notification, otherwise sample is null and the first field read throws
        // NullReferenceException.
        ProtoSampleNotification sample = envelope.SampleNotification;
        // Empty repeated fields and maps become null rather than empty collections, and a blank
        // GpuModel or UnityCustomLabel also becomes null. Non-empty maps are copied into new
        // dictionaries with ordinal keys, so the record shares nothing with the protobuf message.
        // Each FrameTimesMsX10 value is narrowed to short with no range check; in the default
        // unchecked context, 40000 becomes -25536.
        return new SampleNotification(
            envelope.SessionId,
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
            null,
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
            MemoryAvailableKb: sample.MemoryAvailableKb,
            FrameTimesMsX10: sample.FrameTimesMsX10.Count == 0 ? null : sample.FrameTimesMsX10.Select(value => (short)value).ToArray(),
            UnityCustomMetrics: sample.UnityCustomMetrics.Count == 0
                ? null
                : sample.UnityCustomMetrics
                    .Select(metric => new UnityCustomMetricPoint(metric.Category, metric.Key, metric.Type, metric.Aggregate, metric.Value))
                    .ToArray(),
            UnityCustomLabel: string.IsNullOrWhiteSpace(sample.UnityCustomLabel) ? null : sample.UnityCustomLabel,
            UnityCustomNotes: sample.UnityCustomNotes.Count == 0 ? null : sample.UnityCustomNotes.ToArray());
    }

    public static ScreenshotNotification MapProtoScreenshotNotification(ProtoEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ProtoScreenshotNotification screenshot = envelope.ScreenshotNotification;
        // An empty image gives null, and any other image becomes base64 text (bytes 01 02 03 give
        // "AQID"); a blank error also gives null. Format and Kind are cast from int with no
        // validation, so an undefined value passes through as an unnamed enum value.
        return new ScreenshotNotification(
            envelope.SessionId,
            screenshot.DeviceId,
            screenshot.TimestampUnixMs,
            screenshot.RelativeMs,
            screenshot.ImageData.Length == 0 ? null : screenshot.ImageData.ToBase64(),
            (ScreenshotImageFormat)screenshot.Format,
            (ScreenshotKind)screenshot.Kind,
            screenshot.MaxLongEdge,
            string.IsNullOrWhiteSpace(screenshot.Error) ? null : screenshot.Error);
    }
}
