/*
 * Runs one session start through the starter registered for the options' platform and keeps the
 * session store's state in step. BeginStart comes first, progress callbacks then move the store
 * through deploying, handshaking and sampling, and the start ends as failed, degraded or running.
 * The runner gets the session handle only after a successful start.
 */
using ZalvaRel.Application.Platforms;
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.Application.Sessions;

/// <summary>
/// Starts a monitoring session on the selected device's platform and records its state.
/// </summary>
public sealed class StartSessionUseCase
{
    private readonly SessionStore sessionStore;
    private readonly SessionRunner sessionRunner;
    private readonly PlatformServiceRegistry platformServices;

    public StartSessionUseCase(SessionStore sessionStore, SessionRunner sessionRunner, PlatformServiceRegistry platformServices)
    {
        this.sessionStore = sessionStore ?? throw new ArgumentNullException(nameof(sessionStore));
        this.sessionRunner = sessionRunner ?? throw new ArgumentNullException(nameof(sessionRunner));
        this.platformServices = platformServices ?? throw new ArgumentNullException(nameof(platformServices));
    }

    public SessionStartAttempt Execute(SessionStartOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        this.sessionStore.BeginStart(options.NormalizedTargetPackage);
        SessionStartAttempt attempt;
        // Any exception is recorded as failed before it is rethrown, including the
        // NotSupportedException raised when no starter exists for the platform.
        try
        {
            attempt = this.platformServices.GetSessionStarter(options.Platform).Start(options, cancellationToken, ReportProgress);
        }
        catch (Exception exception)
        {
            this.sessionStore.MarkFailed(exception.Message);
            throw;
        }

        var result = attempt.Result;
        // A failed start is recorded and returned rather than thrown, so callers must check the
        // result themselves.
        if (!result.IsSuccess || attempt.Handle is null)
        {
            this.sessionStore.MarkFailed(result.ErrorText, result.RawOutput);
            return attempt;
        }

        this.sessionRunner.SetActiveSession(attempt.Handle);
        // A capability status equal to this resource string records the session as degraded; any
        // other status, or a null capability, records it as running.
        if (string.Equals(result.Capability?.Status, ClientInvariantResourceRuntime.Get(1451515776), StringComparison.Ordinal))
        {
            this.sessionStore.MarkDegraded(result.Capability, result.RawOutput, result.GpuSemanticCatalog);
        }
        else
        {
            this.sessionStore.MarkRunning(result.Capability, result.RawOutput, result.GpuSemanticCatalog);
        }

        return attempt;
    }

    private void ReportProgress(SessionStartProgress progress)
    {
        // The steps map unevenly: DeployingAgent already counts as handshaking, and
        // AgentStartAccepted already counts as sampling. Values outside these five cases change
        // nothing.
        switch (progress)
        {
            case SessionStartProgress.QueueingAgentAction:
                this.sessionStore.MarkDeploying();
                break;
            case SessionStartProgress.DeployingAgent:
            case SessionStartProgress.StartingSampler:
                this.sessionStore.MarkHandshaking();
                break;
            case SessionStartProgress.AgentStartAccepted:
            case SessionStartProgress.MonitoringStarted:
                this.sessionStore.MarkSampling();
                break;
        }
    }
}
