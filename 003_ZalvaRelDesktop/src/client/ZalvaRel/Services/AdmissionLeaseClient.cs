using JsonContexts;
using ZalvaRel.Infrastructure.Auth;

namespace SessionExport;

/// <summary>
/// Holds the sampling admission lease: acquired before sampling starts, kept alive by a heartbeat at the
/// interval the server gives, and released when sampling ends. When the server reports the lease lost or
/// tells the client to stop, the heartbeat ends and the matching callback stops sampling.
/// </summary>
internal sealed class AdmissionLeaseClient
{
    private readonly ISessionGateway gateway;
    private readonly Func<long, CancellationToken, Task>? onStopRequested;
    private readonly Func<CancellationToken, Task>? onLeaseLost;
    private readonly object gate = new();
    private AuthenticatedSession? session;
    private Guid? admissionId;
    private CancellationTokenSource? heartbeatCancellation;

    /// <param name="gateway">The admission server.</param>
    /// <param name="onStopRequested">Called with the remaining seconds when the server says stop.</param>
    /// <param name="onLeaseLost">Called when the server no longer knows the lease.</param>
    public AdmissionLeaseClient(
        ISessionGateway gateway,
        Func<long, CancellationToken, Task>? onStopRequested,
        Func<CancellationToken, Task>? onLeaseLost)
    {
        this.gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
        this.onStopRequested = onStopRequested;
        this.onLeaseLost = onLeaseLost;
    }

    public Guid? AdmissionId
    {
        get { lock (gate) { return admissionId; } }
    }

    public bool HasAdmission => AdmissionId is not null;

    /// <summary>
    /// Asks the server for a sampling slot. Only an accepted decision holds a lease (and starts its heartbeat);
    /// a refused one carries the time to wait before asking again.
    /// </summary>
    public async Task<AdmissionDecision> AcquireAdmissionAsync(
        AuthenticatedSession session,
        string clientSessionId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        await ReleaseAdmissionAsync(cancellationToken);
        AdmissionDecision decision = await gateway.GetSessionByNameAsync(session, clientSessionId, cancellationToken);
        if (!decision.Accepted)
        {
            return decision;
        }

        Guid id = decision.AdmissionId!.Value;

        var cancellation = new CancellationTokenSource();
        lock (gate)
        {
            this.session = session;
            admissionId = id;
            heartbeatCancellation = cancellation;
        }

        _ = RunHeartbeatAsync(session, id, decision.HeartbeatInterval, decision.LeaseExpiry, cancellation.Token);
        return decision;
    }

    /// <summary>
    /// Sends one heartbeat that starts the metered quota of the held lease, and applies its answer.
    /// </summary>
    public async Task<LeaseCheckResult?> ActivateQuotaAsync(CancellationToken cancellationToken)
    {
        AuthenticatedSession? heldSession;
        Guid? id;
        lock (gate)
        {
            heldSession = session;
            id = admissionId;
        }

        if (heldSession is null || id is null)
        {
            return null;
        }

        LeaseCheckResult result = await gateway.GetSessionDataAsync(heldSession, id.Value, true, cancellationToken);
        await ApplyAsync(id.Value, result, cancellationToken);
        return result;
    }

    /// <summary>
    /// Ends the heartbeat and gives the slot back to the server. Does nothing when no lease is held.
    /// </summary>
    public async Task ReleaseAdmissionAsync(CancellationToken cancellationToken)
    {
        AuthenticatedSession? heldSession;
        Guid? id;
        lock (gate)
        {
            heldSession = session;
            id = admissionId;
            session = null;
            admissionId = null;
            StopHeartbeat();
        }

        if (heldSession is null || id is null)
        {
            return;
        }

        try
        {
            await gateway.RemoveSessionAsync(heldSession, id.Value, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The server lets an unreleased lease expire once its heartbeat stops.
            FileLogger.LogMessage(exception.Message);
        }
    }

    private async Task RunHeartbeatAsync(AuthenticatedSession session, Guid id, TimeSpan interval, TimeSpan expiry, CancellationToken cancellationToken)
    {
        DateTimeOffset lastSuccess = DateTimeOffset.UtcNow;
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(interval, cancellationToken);
                LeaseCheckResult result = await gateway.GetSessionDataAsync(session, id, false, cancellationToken);
                if (await ApplyAsync(id, result, cancellationToken))
                {
                    return;
                }

                lastSuccess = DateTimeOffset.UtcNow;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                // A failed heartbeat is tried again at the next interval, until the server has let the lease expire.
                FileLogger.LogMessage(exception.Message);
                if (DateTimeOffset.UtcNow - lastSuccess >= expiry)
                {
                    await ApplyAsync(id, new LeaseCheckResult(false, false, 0, null, null), CancellationToken.None);
                    return;
                }
            }
        }
    }

    // Returns true when the lease has ended (lost, or the server said stop).
    private async Task<bool> ApplyAsync(Guid id, LeaseCheckResult result, CancellationToken cancellationToken)
    {
        if (result.Found && !result.ShouldStop)
        {
            return false;
        }

        lock (gate)
        {
            if (admissionId != id)
            {
                return true;
            }

            StopHeartbeat();
            if (!result.Found)
            {
                // Nothing left to release on the server.
                session = null;
                admissionId = null;
            }
        }

        if (!result.Found)
        {
            if (onLeaseLost is not null)
            {
                await onLeaseLost(CancellationToken.None);
            }
        }
        else if (onStopRequested is not null)
        {
            await onStopRequested(result.RemainingSeconds, CancellationToken.None);
        }

        return true;
    }

    private void StopHeartbeat()
    {
        heartbeatCancellation?.Cancel();
        heartbeatCancellation?.Dispose();
        heartbeatCancellation = null;
    }
}
