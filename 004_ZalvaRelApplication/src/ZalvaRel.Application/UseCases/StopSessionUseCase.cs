namespace ZalvaRel.Application.Sessions;

/// <summary>
/// Stops the active monitoring session and records the outcome.
/// </summary>
public sealed class StopSessionUseCase
{
    private readonly SessionStore sessionStore;
    private readonly SessionRunner sessionRunner;

    public StopSessionUseCase(SessionStore sessionStore, SessionRunner sessionRunner)
    {
        this.sessionStore = sessionStore ?? throw new ArgumentNullException(nameof(sessionStore));
        this.sessionRunner = sessionRunner ?? throw new ArgumentNullException(nameof(sessionRunner));
    }

    /// <summary>
    /// Stops the session with its collector; a failed stop keeps the session active.
    /// </summary>
    public void Execute()
    {
        try
        {
            this.sessionRunner.StopActiveSession();
            this.sessionStore.MarkStopped();
        }
        catch (Exception exception)
        {
            this.sessionStore.MarkStopFailed(exception.Message);
        }
    }

    /// <summary>
    /// Releases the session resources while the application shuts down.
    /// </summary>
    public void ExecuteForShutdown()
    {
        try
        {
            this.sessionRunner.ShutdownActiveSession();
            this.sessionStore.MarkStopped();
        }
        catch (Exception exception)
        {
            this.sessionStore.MarkStopFailed(exception.Message);
        }
    }
}
