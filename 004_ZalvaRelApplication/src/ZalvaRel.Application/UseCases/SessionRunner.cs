namespace ZalvaRel.Application.Sessions;

/// <summary>
/// Coordinates the active performance session lifetime.
/// </summary>
public sealed class SessionRunner
{
    private SessionHandle? sessionHandle;

    /// <summary>
    /// Gets a value that indicates whether a session is active.
    /// </summary>
    public bool HasActiveSession => this.sessionHandle is not null;

    /// <summary>
    /// Sets the active session.
    /// </summary>
    /// <param name="stopSession">Stops the session.</param>
    public void SetActiveSession(Action stopSession)
    {
        ArgumentNullException.ThrowIfNull(stopSession);

        // One callback serves as both stop and shutdown, so ShutdownActiveSession runs the same
        // action as StopActiveSession for this overload.
        SetActiveSession(new SessionHandle(stopSession, stopSession));
    }

    /// <summary>
    /// Sets the active session with distinct stop and shutdown callbacks.
    /// </summary>
    /// <param name="stopSession">Stops the session, including any collector data.</param>
    /// <param name="shutdownSession">Releases session resources without owning collector shutdown.</param>
    public void SetActiveSession(Action stopSession, Action shutdownSession)
    {
        SetActiveSession(new SessionHandle(stopSession, shutdownSession));
    }

    /// <summary>
    /// Sets the active session from a structured handle.
    /// </summary>
    /// <param name="sessionHandle">The active session handle.</param>
    public void SetActiveSession(SessionHandle sessionHandle)
    {
        // Any current handle is replaced without being stopped or shut down; its callbacks are not
        // invoked.
        this.sessionHandle = sessionHandle ?? throw new ArgumentNullException(nameof(sessionHandle));
    }

    /// <summary>
    /// Clears the active session.
    /// </summary>
    public void ClearActiveSession()
    {
        this.sessionHandle = null;
    }

    /// <summary>
    /// Clears the active session only when it is the supplied handle.
    /// </summary>
    /// <param name="expectedSessionHandle">The session handle expected to be active.</param>
    /// <returns><c>true</c> when the active session was cleared; otherwise, <c>false</c>.</returns>
    public bool ClearActiveSession(SessionHandle expectedSessionHandle)
    {
        ArgumentNullException.ThrowIfNull(expectedSessionHandle);

        // Reference comparison means a stale handle from an earlier session cannot clear a newer
        // session that replaced it.
        if (!ReferenceEquals(this.sessionHandle, expectedSessionHandle))
        {
            return false;
        }

        this.sessionHandle = null;
        return true;
    }

    /// <summary>
    /// Stops the active session if one exists.
    /// </summary>
    public void StopActiveSession()
    {
        // Reading into a local keeps the null check and the call on the same handle even if the
        // field is reassigned meanwhile.
        SessionHandle? activeSessionHandle = this.sessionHandle;
        if (activeSessionHandle is null)
        {
            return;
        }

        // The field is cleared only after Stop returns, so HasActiveSession is still true inside
        // the callback, and if Stop throws the session stays active.
        activeSessionHandle.Stop();
        this.sessionHandle = null;
    }

    /// <summary>
    /// Shuts down resources for the active session and clears it.
    /// </summary>
    public void ShutdownActiveSession()
    {
        SessionHandle? activeSessionHandle = this.sessionHandle;
        if (activeSessionHandle is null)
        {
            return;
        }

        // The finally clears the session even when Shutdown throws, and the exception still
        // reaches the caller.
        try
        {
            activeSessionHandle.Shutdown();
        }
        finally
        {
            this.sessionHandle = null;
        }
    }

    /// <summary>
    /// Requests a one-shot screenshot from the active session when supported.
    /// </summary>
    public void CaptureScreenshot()
    {
        // With no active session, screenshot requests are ignored.
        this.sessionHandle?.CaptureScreenshot();
    }

    /// <summary>
    /// Continuously requests screenshots from the active session when supported.
    /// </summary>
    public void StartContinuousScreenshots()
    {
        this.sessionHandle?.StartContinuousScreenshots();
    }

    /// <summary>
    /// Stops continuous screenshot requests for the active session when supported.
    /// </summary>
    public void StopContinuousScreenshots()
    {
        this.sessionHandle?.StopContinuousScreenshots();
    }

    /// <summary>
    /// Stops the active session.
    /// </summary>
    public void Dispose()
    {
        // This path uses Stop, not Shutdown, so a handle with distinct callbacks runs its stop
        // callback here.
        StopActiveSession();
    }
}
