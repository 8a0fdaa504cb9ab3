/*
 * Adapts a RemoteSessionLauncher as the Android session starter. It traces the start, each
 * progress report and the outcome through an optional trace callback. On success with a handle, it
 * fires an optional started callback and returns a wrapped handle whose stop and shutdown also
 * fire an optional stopped callback. Failed attempts, or successful attempts without a handle, are
 * returned unchanged.
 */
using System.Globalization;
using ZalvaRel.Application.Platforms;
using ZalvaRel.Application.Sessions;
using ZalvaRel.Contracts.Devices;
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.Infrastructure.Android.Adb;

public sealed class RemoteAgentSessionStarter : IPlatformSessionStarter
{
    private readonly RemoteSessionLauncher _remoteSessionLauncher;
    /// <summary>
    /// All three callbacks are optional, and each call site skips a null one.
    /// </summary>
    private readonly Action<string>? _diagnosticTrace;
    private readonly Action? _onSessionStarted;
    private readonly Action? _onSessionStopped;

    public RemoteAgentSessionStarter(
        RemoteSessionLauncher remoteSessionLauncher,
        Action<string>? diagnosticTrace = null,
        Action? onSessionStarted = null,
        Action? onSessionStopped = null)
    {
        _remoteSessionLauncher = remoteSessionLauncher ?? throw new ArgumentNullException(nameof(remoteSessionLauncher));
        _diagnosticTrace = diagnosticTrace;
        _onSessionStarted = onSessionStarted;
        _onSessionStopped = onSessionStopped;
    }

    public DevicePlatform Platform => DevicePlatform.Android;

    /// <summary>
    /// Each progress report is traced before it is forwarded to the caller's reportProgress.
    /// </summary>
    public SessionStartAttempt Start(
        SessionStartOptions options,
        CancellationToken cancellationToken,
        Action<SessionStartProgress> reportProgress)
    {
        _diagnosticTrace?.Invoke(ClientInvariantResourceRuntime.Get(1545331824));
        var attempt = _remoteSessionLauncher.StartSession(
            options,
            cancellationToken,
            progress =>
            {
                _diagnosticTrace?.Invoke(string.Format(
                    CultureInfo.CurrentCulture,
                    ClientInvariantResourceRuntime.Get(1594540827),
                    progress));
                reportProgress(progress);
            });
        _diagnosticTrace?.Invoke(attempt.Result.IsSuccess
            ? ClientInvariantResourceRuntime.Get(1613402914)
            : string.Format(
                CultureInfo.CurrentCulture,
                ClientInvariantResourceRuntime.Get(1357898252),
                attempt.Result.ErrorText));
        // The started callback fires only when the result succeeded and a handle exists, and it
        // fires before the handle is wrapped.
        if (attempt.Result.IsSuccess && attempt.Handle is not null)
        {
            _onSessionStarted?.Invoke();
            attempt = SessionStartAttempt.Started(attempt.Result, WrapHandle(attempt.Handle));
        }

        return attempt;
    }

    /// <summary>
    /// The finally blocks make the stopped callback run even when the inner stop or shutdown
    /// throws. It runs once per call, so calling both stop and shutdown fires it twice. Screenshot
    /// delegates pass straight through to the inner handle.
    /// </summary>
    private SessionHandle WrapHandle(SessionHandle handle)
    {
        return new SessionHandle(
            stop: () =>
            {
                try
                {
                    handle.Stop();
                }
                finally
                {
                    _onSessionStopped?.Invoke();
                }
            },
            shutdown: () =>
            {
                try
                {
                    handle.Shutdown();
                }
                finally
                {
                    _onSessionStopped?.Invoke();
                }
            },
            captureScreenshot: handle.CaptureScreenshot,
            startContinuousScreenshots: handle.StartContinuousScreenshots,
            stopContinuousScreenshots: handle.StopContinuousScreenshots);
    }
}
