namespace ZalvaRel.Application.Sessions;

/// <summary>
/// Coordinates desktop close requests while a session start operation is in flight.
/// </summary>
public sealed class SessionCloseCoordinator
{
    private readonly Func<bool> hasActiveSession;
    private readonly Action stopSession;
    private readonly Action requestCancelStart;
    /// <summary>
    /// Set only when a close request arrives during a start, and consumed by CompleteStart.
    /// </summary>
    private bool deferredCloseAfterStart;
    private bool isStartInFlight;

    /// <summary>
    /// Initializes a coordinator for a desktop app session lifecycle.
    /// </summary>
    /// <param name="hasActiveSession">Callback that reports whether an app session exists.</param>
    /// <param name="stopSession">Callback that releases an app session.</param>
    /// <param name="cancelStart">Callback that requests cancellation of an in-flight start.</param>
    public SessionCloseCoordinator(Func<bool> hasActiveSession, Action stopSession, Action cancelStart)
    {
        this.hasActiveSession = hasActiveSession ?? throw new ArgumentNullException(nameof(hasActiveSession));
        this.stopSession = stopSession ?? throw new ArgumentNullException(nameof(stopSession));
        this.requestCancelStart = cancelStart ?? throw new ArgumentNullException(nameof(cancelStart));
    }

    /// <summary>
    /// Gets a value that indicates whether a start operation is in flight.
    /// </summary>
    public bool IsStartInFlight
    {
        get => this.isStartInFlight;
        private set => this.isStartInFlight = value;
    }

    /// <summary>
    /// Marks a start request as in flight.
    /// </summary>
    public void BeginStart()
    {
        IsStartInFlight = true;
    }

    /// <summary>
    /// Marks the in-flight start as complete. If a close was requested during
    /// the start, the coordinator tears down any session that exists and clears
    /// the deferred-close flag.
    /// </summary>
    /// <returns><c>true</c> when the host should close immediately.</returns>
    public bool CompleteStart()
    {
        // The in-flight flag is cleared first, so a close request arriving after this point is
        // handled directly rather than deferred again.
        IsStartInFlight = false;

        if (!this.deferredCloseAfterStart)
        {
            return false;
        }

        // Clearing the flag before teardown means a second CompleteStart call will not repeat the
        // close.
        this.deferredCloseAfterStart = false;
        return TryShutDownIfAllowed();
    }

    /// <summary>
    /// Handles a host close request.
    /// </summary>
    /// <returns><c>true</c> when the host should close immediately.</returns>
    public bool RequestClose()
    {
        if (IsStartInFlight)
        {
            // Closing is deferred rather than refused: CompleteStart finishes the close once the
            // start returns, and cancellation of the start is requested now.
            this.deferredCloseAfterStart = true;
            this.requestCancelStart();
            return false;
        }

        return TryShutDownIfAllowed();
    }

    private bool TryShutDownIfAllowed()
    {
        // With no session there is nothing to tear down, so the host may close at once.
        if (!this.hasActiveSession())
        {
            return true;
        }

        this.stopSession();
        // Rechecked after stopping; if a session still exists after stopSession, false keeps the
        // host open.
        return !this.hasActiveSession();
    }
}
