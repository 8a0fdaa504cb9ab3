/*
 * Starts an iOS sampling session through an optional sampler and wraps it in a session handle for
 * callers. Start reports failure as a result when there is no sampler or when the sampler throws
 * one of two exception types. On success it builds a capability snapshot and a handle whose stop,
 * shutdown and screenshot actions go to the sampling session. It also attaches a continuation to
 * the session's completion task. The stop, shutdown and completion paths share a local flag, so
 * the stopped callback runs at most once however the session ends.
 */
using System.Globalization;
using ZalvaRel.Application.Platforms;
using ZalvaRel.Application.Sessions;
using ZalvaRel.Contracts.Devices;
using ZalvaRel.Contracts.Messages;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.Contracts.Sessions;

namespace ZalvaRel.Infrastructure.iOS;

public sealed class IosSessionStarter : IPlatformSessionStarter
{
    private readonly IIosRealtimeSampler? _sampler;
    private readonly Func<string> _sessionIdFactory;
    private readonly Action? _onSessionStarted;
    private readonly Action? _onSessionStopped;
    private readonly Action<SessionHandle, IosSamplingCompletion>? _onSessionCompleted;

    public IosSessionStarter(
        IIosRealtimeSampler? sampler = null,
        Func<string>? sessionIdFactory = null,
        Action? onSessionStarted = null,
        Action? onSessionStopped = null,
        Action<SessionHandle, IosSamplingCompletion>? onSessionCompleted = null)
    {
        _sampler = sampler;
        // Without an injected factory, each session id is a new GUID formatted with a format
        // string read from the invariant resources.
        _sessionIdFactory = sessionIdFactory ?? (() => Guid.NewGuid().ToString(ClientInvariantResourceRuntime.Get(1616456927)));
        _onSessionStarted = onSessionStarted;
        _onSessionStopped = onSessionStopped;
        _onSessionCompleted = onSessionCompleted;
    }

    public DevicePlatform Platform => DevicePlatform.Ios;

    public SessionStartAttempt Start(
        SessionStartOptions options,
        CancellationToken cancellationToken,
        Action<SessionStartProgress> reportProgress)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(reportProgress);

        // This check comes before cancellation and argument validation, so a missing sampler gives
        // a failed attempt even for a cancelled token or blank options.
        if (_sampler is null)
        {
            return SessionStartAttempt.Failed(new SessionStartResult(
                Started: false,
                Capability: null,
                SamplingBackend: null,
                FailureReason: ClientTextResourceRuntime.GetSourceText(362919455),
                ScreenshotCapabilities: null));
        }

        // Once a sampler exists, cancellation and blank DeviceSerial or TargetPackage throw
        // instead of returning a failed attempt.
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentException.ThrowIfNullOrWhiteSpace(options.DeviceSerial);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.TargetPackage);
        reportProgress(SessionStartProgress.StartingSampler);
        var sessionId = _sessionIdFactory();
        IosSamplingSession samplingSession;
        // Only Win32Exception and InvalidOperationException become failed attempts; any other
        // exception from the sampler propagates to the caller.
        try
        {
            samplingSession = _sampler.Start(sessionId, options, cancellationToken);
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            return SessionStartAttempt.Failed(FailStart(string.Format(
                CultureInfo.CurrentCulture,
                ClientTextResourceRuntime.GetSourceText(400329782),
                exception.Message)));
        }
        catch (InvalidOperationException exception)
        {
            return SessionStartAttempt.Failed(FailStart(exception.Message));
        }

        // The progress report and the started callback run only after the sampler returns a
        // session without throwing.
        reportProgress(SessionStartProgress.MonitoringStarted);
        _onSessionStarted?.Invoke();
        // Most text fields come from fixed invariant resources; the GPU, memory and FPS provider
        // fields use the sampler's BackendName, and the timestamp is current UTC milliseconds.
        var capability = new CapabilitySnapshot
        {
            DeviceId = options.DeviceSerial,
            AndroidVersion = ClientInvariantResourceRuntime.Get(1461207353),
            Abi = ClientInvariantResourceRuntime.Get(1398867870),
            GpuBackend = _sampler.BackendName,
            GpuModel = ClientInvariantResourceRuntime.Get(1547593216),
            MemoryProvider = string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1314620948), _sampler.BackendName),
            FpsProvider = string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1518167431), _sampler.BackendName),
            TimestampUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Status = ClientInvariantResourceRuntime.Get(1354789671),
        };
        var result = new SessionStartResult(
            Started: true,
            Capability: capability,
            SamplingBackend: string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1660643628), _sampler.BackendName),
            FailureReason: null,
            ScreenshotCapabilities: null);

        // Shared by stop, shutdown and the completion continuation. Interlocked.Exchange returns
        // the previous value, so only the first caller sees 0; for example, after stop sets it to
        // 1, a later completion gets 1 and skips the callback.
        var stopNotificationSent = 0;
        void NotifyStopOnce()
        {
            if (Interlocked.Exchange(ref stopNotificationSent, 1) == 0)
            {
                _onSessionStopped?.Invoke();
            }
        }

        // Stop and shutdown do the same work; the finally ensures the stopped notification still
        // fires if Dispose throws. The screenshot delegates point straight at the sampling
        // session.
        var handle = new SessionHandle(
            stop: () =>
            {
                try
                {
                    samplingSession.Dispose();
                }
                finally
                {
                    NotifyStopOnce();
                }
            },
            shutdown: () =>
            {
                try
                {
                    samplingSession.Dispose();
                }
                finally
                {
                    NotifyStopOnce();
                }
            },
            captureScreenshot: samplingSession.CaptureScreenshot,
            startContinuousScreenshots: samplingSession.StartContinuousScreenshots,
            stopContinuousScreenshots: samplingSession.StopContinuousScreenshots);

        // The continuation runs whether Completion succeeds, faults or is cancelled, because it
        // has no continuation options filter and no cancellation token. A completion not stopped
        // by the user triggers the stopped notification, and the completed callback always gets
        // this handle.
        _ = samplingSession.Completion.ContinueWith(
            task =>
            {
                var completion = ResolveCompletion(task);
                if (!completion.StoppedByUser)
                {
                    NotifyStopOnce();
                }

                _onSessionCompleted?.Invoke(handle, completion);
            },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

        return SessionStartAttempt.Started(result, handle);
    }

    private static SessionStartResult FailStart(string reason) => new(
        Started: false,
        Capability: null,
        SamplingBackend: null,
        FailureReason: reason,
        ScreenshotCapabilities: null);

    /// <summary>
    /// Maps any task that did not run to completion to a Failed, PumpException completion. A
    /// cancelled task has no Exception, so the fallback resource text is used as the reason.
    /// </summary>
    private static IosSamplingCompletion ResolveCompletion(Task<IosSamplingCompletion> task)
    {
        if (task.Status == TaskStatus.RanToCompletion)
        {
            return task.Result;
        }

        var failure = task.Exception?.GetBaseException().Message ?? ClientTextResourceRuntime.GetSourceText(490916106);

        return new IosSamplingCompletion(
            Kind: IosSamplingCompletionKind.Failed,
            StoppedByUser: false,
            FailureReason: string.Format(
                CultureInfo.CurrentCulture,
                ClientTextResourceRuntime.GetSourceText(175582076),
                failure),
            FailureKind: IosSamplingFailureKind.PumpException,
            ExitCode: null,
            StandardError: null,
            CompletedAtUnixMs: DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }
}
