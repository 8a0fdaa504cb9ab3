/*
 * Starts a device-service sampling process for one session and runs a background pump over it. The
 * pump reads protobuf frames, maps each one to a transport message, and passes samples,
 * screenshots, status and error messages to the injected callbacks. Start validates the options,
 * builds the request and launches the process through the factory. It then hands the process, a
 * pump factory and the screenshot controls to IosSamplingSession, whose constructor starts the
 * pump. The pump and the session share only the stop predicate. RequestStop sets the flag before
 * disposing the process, so a later end of stream or exception is reported as Stopped.
 */
using System.Diagnostics;
using System.Globalization;
using Google.Protobuf;
using ZalvaRel.Application.Sessions;
using Envelope = ZalvaRel.Contracts.iOS.Protocol.Proto.Envelope;
using ZalvaRel.Contracts.Messages;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.Infrastructure.iOS.Native;
using IosSamplingSelection = ZalvaRel.Application.Sessions.SamplingSelection;

namespace ZalvaRel.Infrastructure.iOS;

/// <summary>Realtime iOS sampler that reads sample frames from a device-service process session.</summary>
public sealed class IosDeviceServiceRealtimeSampler : IIosRealtimeSampler
{
    /// <summary>
    /// Creates the running helper process for a request. The client-based constructor wires this to
    /// IosDeviceServiceClient.StartSampling, and callers can supply any other factory that returns
    /// an IIosProcessSession.
    /// </summary>
    private readonly Func<DeviceServiceRequest, IIosProcessSession> startSampling;
    /// <summary>
    /// Required. It is invoked on the pump task once per sample frame, in the order the frames
    /// arrive.
    /// </summary>
    private readonly Action<SampleNotification> onSample;
    /// <summary>
    /// Optional. When null, screenshot frames are still read but are dropped.
    /// </summary>
    private readonly Action<ScreenshotNotification>? onScreenshot;
    /// <summary>
    /// Optional. Every diagnostic string.Format is skipped when this is null, because each call
    /// goes through ?.Invoke.
    /// </summary>
    private readonly Action<string>? diagnosticTrace;
    private readonly string backendName;

    /// <summary>
    /// These settings are used only for continuous screenshots, together with the app-window kind
    /// and JPEG format. A single capture sends 0 where this dimension goes.
    /// </summary>
    private const int ThumbnailMaxDimension = 1000;
    private const int ThumbnailQuality = 70;
    private const int ThumbnailGaussianRadius = 640;

    /// <summary>Initializes a sampler with an injectable process-session factory for tests and diagnostics.</summary>
    public IosDeviceServiceRealtimeSampler(Func<DeviceServiceRequest, IIosProcessSession> startSampling, Action<SampleNotification> onSample, Action<ScreenshotNotification>? onScreenshot = null, Action<string>? diagnosticTrace = null, string backendName = "ios_csharp_native")
    {
        // The factory and the sample callback are mandatory because Start and RunPump call them
        // without null checks. The screenshot and trace callbacks may stay null.
        this.startSampling = startSampling ?? throw new ArgumentNullException(ClientTextResourceRuntime.GetSourceText(1363095348));
        this.onSample = onSample ?? throw new ArgumentNullException(ClientTextResourceRuntime.GetSourceText(1196006512));
        this.onScreenshot = onScreenshot;
        this.diagnosticTrace = diagnosticTrace;
        this.backendName = backendName ?? throw new ArgumentNullException(ClientTextResourceRuntime.GetSourceText(1500520255));
    }

    /// <summary>Initializes a sampler backed by the native device-service client.</summary>
    public IosDeviceServiceRealtimeSampler(IosDeviceServiceClient client, Action<SampleNotification> onSample, Action<ScreenshotNotification>? onScreenshot = null, Action<string>? diagnosticTrace = null, string backendName = "ios_csharp_native")
        : this(request => client.StartSampling(request), onSample, onScreenshot, diagnosticTrace, backendName)
    {
    }

    /// <inheritdoc/>
    public string BackendName => backendName;

    /// <inheritdoc/>
    public IosSamplingSession Start(string sessionId, SessionStartOptions options, CancellationToken cancellationToken)
    {
        // The serial and target package must be non-blank. The request itself uses
        // NormalizedTargetPackage, not the raw TargetPackage checked here.
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.DeviceSerial);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.TargetPackage);
        // The token is checked only here, before the process starts. Later stopping goes through
        // the session's stop flag, because the pump task is started with CancellationToken.None.
        cancellationToken.ThrowIfCancellationRequested();

        // The last argument encodes the selection. All becomes 0, and any other value is sent as
        // its enum integer, with both sides compared through int casts.
        var request = new DeviceServiceRequest(
            ClientInvariantResourceRuntime.Get(1606650531),
            options.DeviceSerial,
            options.NormalizedTargetPackage,
            sessionId,
            (int)options.SamplingSelection == (int)IosSamplingSelection.All ? 0 : (int)options.SamplingSelection);

        // The process starts synchronously here. The pump begins only when IosSamplingSession's
        // constructor invokes pumpFactory with its IsStopRequested predicate.
        var process = startSampling(request);
        Func<Func<bool>, Task<IosSamplingCompletion>> pumpFactory = isStopRequested =>
            Task.Run(() => RunPump(process, isStopRequested), CancellationToken.None);

        // Each control delegate closes over this process and sessionId, and writes one framed
        // envelope to the process each time it is called.
        return new IosSamplingSession(process, pumpFactory,
            captureScreenshot: () => WriteScreenshotRequest(process, new ScreenshotRequest(sessionId, ScreenshotMode.Single, 0)),
            startContinuousScreenshots: () => WriteScreenshotRequest(process, new ScreenshotRequest(sessionId, ScreenshotMode.Continuous, ThumbnailMaxDimension, ScreenshotKind.AppWindow, ScreenshotImageFormat.Jpeg, ThumbnailQuality, ThumbnailGaussianRadius)),
            stopContinuousScreenshots: () => WriteScreenshotStopRequest(process, new ScreenshotStopRequest(sessionId)));
    }

    /// <summary>
    /// Reads frames until a stop, end of stream, a parse error, a fatal error envelope or an
    /// exception. Every exit returns a completion rather than throwing. Every exit except a fatal
    /// envelope checks the stop flag first and reports Stopped if it is set.
    /// </summary>
    private IosSamplingCompletion RunPump(IIosProcessSession process, Func<bool> isStopRequested)
    {
        try
        {
            // State for one pump run. framesSeen counts sample frames only, and
            // CaptureSampleTiming updates the two timing values through ref.
            var framesSeen = 0;
            long? firstRelativeMs = null;
            long? firstWallClockMs = null;
            while (true)
            {
                // Checked before each blocking read, so a stop raised between frames ends the loop
                // without another read.
                if (isStopRequested())
                {
                    return IosSamplingCompletion.Stopped();
                }

                var readStart = Stopwatch.GetTimestamp();
                var bytes = process.ReadFrame();
                var readDuration = Stopwatch.GetElapsedTime(readStart);
                _ = readDuration.TotalMilliseconds;
                // A null frame means end of stream. It counts as Stopped if the stop flag is set
                // by then; otherwise it is an UnexpectedEof failure carrying the process exit code
                // and standard error.
                if (bytes is null)
                {
                    return isStopRequested()
                        ? IosSamplingCompletion.Stopped()
                        : Failure(IosSamplingFailureKind.UnexpectedEof, ClientTextResourceRuntime.GetSourceText(137712934), process);
                }

                _ = Stopwatch.GetTimestamp();
                IosHelperTransportMessage envelope;
                try
                {
                    // Decodes the frame as a protobuf Envelope and maps it to
                    // IosHelperTransportMessage. Only the three listed exception types become
                    // ParseError here; any other exception reaches the outer catch as
                    // PumpException.
                    envelope = IosProtobufWireMapper.MapProtoEnvelope(Envelope.Parser.ParseFrom(bytes));
                }
                catch (Exception ex) when (ex is InvalidOperationException or InvalidProtocolBufferException or EndOfStreamException)
                {
                    // The parse message is traced before the stop check, so it is logged even when
                    // the pump then reports Stopped.
                    diagnosticTrace?.Invoke(string.Format(
                        CultureInfo.CurrentCulture,
                        ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1534303363),
                        ex.Message));
                    return isStopRequested()
                        ? IosSamplingCompletion.Stopped()
                        : Failure(
                            IosSamplingFailureKind.ParseError,
                            string.Format(
                                CultureInfo.CurrentCulture,
                                ClientTextResourceRuntime.GetSourceText(414396339),
                                ex.Message),
                            process);
                }

                // Kinds that have no case here are ignored, and the loop goes on to read the next
                // frame.
                switch (envelope.Kind)
                {
                    case IosHelperStreamMessageKind.Sample:
                        // The null-forgiving access relies on the mapper filling Sample for Sample
                        // frames. Screenshot, by contrast, is pattern-checked below.
                        var sample = envelope.Sample!;
                        framesSeen++;
                        // Timing is recorded before the callback, so onSample runs after the ref
                        // values already reflect this frame.
                        CaptureSampleTiming(sample, process, framesSeen, ref firstRelativeMs, ref firstWallClockMs);
                        onSample(sample);
                        break;
                    case IosHelperStreamMessageKind.Screenshot:
                        if (envelope.Screenshot is { } screenshot)
                        {
                            onScreenshot?.Invoke(screenshot);
                        }
                        break;
                    case IosHelperStreamMessageKind.Status:
                        var status = envelope.Status!;
                        diagnosticTrace?.Invoke(string.Format(
                            CultureInfo.CurrentCulture,
                            ClientInvariantResourceRuntime.Get(1578456156),
                            status.Provider,
                            status.Phase,
                            status.Message));
                        // Every status is traced once. A status whose provider matches one
                        // resource-keyed name, compared ordinally, is traced a second time with
                        // only its message.
                        if (string.Equals(status.Provider, ClientInvariantResourceRuntime.Get(1502263116), StringComparison.Ordinal))
                        {
                            diagnosticTrace?.Invoke(string.Format(
                                CultureInfo.CurrentCulture,
                                ClientInvariantResourceRuntime.Get(1307083080),
                                status.Message));
                        }
                        break;
                    case IosHelperStreamMessageKind.Error:
                        diagnosticTrace?.Invoke(string.Format(
                            CultureInfo.CurrentCulture,
                            ClientInvariantResourceRuntime.Get(1661953421),
                            envelope.Code,
                            envelope.Fatal,
                            envelope.Message));
                        // A non-fatal error is only traced, and reading continues. A fatal error
                        // fails the pump even after a stop request, because no stop check is made
                        // on this path.
                        if (envelope.Fatal)
                        {
                            return Failure(
                                IosSamplingFailureKind.FatalEnvelope,
                                FormatFatalError(envelope),
                                process);
                        }

                        break;
                }
            }
        }
        catch (ObjectDisposedException)
        {
            // Disposal is how IosSamplingSession.RequestStop interrupts the process. When the stop
            // flag is set, this exception is therefore reported as a normal stop.
            return isStopRequested()
                ? IosSamplingCompletion.Stopped()
                : Failure(IosSamplingFailureKind.PumpException, ClientTextResourceRuntime.GetSourceText(266942228), process);
        }
        catch (Exception ex)
        {
            // Any other exception is traced first, then reported as Stopped or PumpException by
            // the same stop check.
            diagnosticTrace?.Invoke(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1437625629), ex.Message));
            return isStopRequested()
                ? IosSamplingCompletion.Stopped()
                : Failure(
                    IosSamplingFailureKind.PumpException,
                    string.Format(
                        CultureInfo.CurrentCulture,
                        ClientTextResourceRuntime.GetSourceText(198409473),
                        ex.Message),
                    process);
        }
    }

    private void CaptureSampleTiming(
        SampleNotification sample,
        IIosProcessSession _,
        int framesSeen,
        ref long? firstRelativeMs,
        ref long? firstWallClockMs)
    {
        // Each call overwrites both values with this sample's RelativeMs and the current UTC Unix
        // milliseconds. After several samples they therefore hold the latest sample's values.
        firstRelativeMs = sample.RelativeMs;
        firstWallClockMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    private static IosSamplingCompletion Failure(
        IosSamplingFailureKind failureKind,
        string failureReason,
        IIosProcessSession process)
    {
        // A failure carries the process exit code, at most 4096 characters of its standard error,
        // and the UTC time at which the failure was built.
        return new IosSamplingCompletion(
            IosSamplingCompletionKind.Failed,
            StoppedByUser: false,
            FailureReason: failureReason,
            FailureKind: failureKind,
            ExitCode: process.ExitCode,
            StandardError: Truncate(process.StandardError, 4096),
            CompletedAtUnixMs: DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    private static string FormatFatalError(IosHelperTransportMessage fatal)
    {
        // A blank code or message is replaced by a resource-provided default. Non-blank values are
        // trimmed before formatting.
        var code = string.IsNullOrWhiteSpace(fatal.Code) ? ClientInvariantResourceRuntime.Get(1545357254) : fatal.Code.Trim();
        var message = string.IsNullOrWhiteSpace(fatal.Message) ? ClientTextResourceRuntime.GetSourceText(340439437) : fatal.Message.Trim();
        return string.Format(
            CultureInfo.CurrentCulture,
            ClientTextResourceRuntime.GetSourceText(465570484),
            code, message);
    }

    private static string? Truncate(string? value, int maxLength)
    {
        // Null, empty or short text is returned unchanged. For example, a 5000-character value
        // with maxLength 4096 keeps characters 0 to 4095.
        if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
        {
            return value;
        }

        return value[..maxLength];
    }

    private static void WriteScreenshotRequest(IIosProcessSession process, ScreenshotRequest request)
    {
        // Screenshot controls reuse the frame channel that carries samples. The request is wrapped
        // in an envelope of kind ScreenshotRequest and then serialized.
        var bytes = IosProtobufWireMapper.CreateProtoEnvelope(new IosHelperTransportMessage(IosHelperStreamMessageKind.ScreenshotRequest, ScreenshotRequest: request)).ToByteArray();
        process.WriteFrame(bytes);
    }

    private static void WriteScreenshotStopRequest(IIosProcessSession process, ScreenshotStopRequest request)
    {
        // Uses the same framing as WriteScreenshotRequest, with kind ScreenshotStop.
        var bytes = IosProtobufWireMapper.CreateProtoEnvelope(new IosHelperTransportMessage(IosHelperStreamMessageKind.ScreenshotStop, ScreenshotStopRequest: request)).ToByteArray();
        process.WriteFrame(bytes);
    }
}
