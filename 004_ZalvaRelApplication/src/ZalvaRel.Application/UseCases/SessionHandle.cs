namespace ZalvaRel.Application.Sessions;

/// <summary>
/// Holds the callbacks that control an active performance session.
/// </summary>
public sealed class SessionHandle
{
    /// <summary>
    /// The fields are readonly, so the callbacks chosen at construction stay fixed for the handle's
    /// lifetime.
    /// </summary>
    private readonly Action stop;
    private readonly Action shutdown;
    private readonly Action captureScreenshot;
    private readonly Action startContinuousScreenshots;
    private readonly Action stopContinuousScreenshots;

    /// <summary>
    /// Initializes a session handle.
    /// </summary>
    /// <param name="stop">Stops the session.</param>
    /// <param name="shutdown">Releases session resources.</param>
    /// <param name="captureScreenshot">Optional one-shot screenshot request.</param>
    /// <param name="startContinuousScreenshots">Optional continuous screenshot start request.</param>
    /// <param name="stopContinuousScreenshots">Optional continuous screenshot stop request.</param>
    public SessionHandle(
        Action stop,
        Action shutdown,
        Action? captureScreenshot = null,
        Action? startContinuousScreenshots = null,
        Action? stopContinuousScreenshots = null)
    {
        // Stop and shutdown have no fallback, so a null value throws at construction rather than
        // later at call time.
        this.stop = stop ?? throw new ArgumentNullException(nameof(stop));
        this.shutdown = shutdown ?? throw new ArgumentNullException(nameof(shutdown));
        // Missing screenshot callbacks become empty lambdas, so every property always returns a
        // non-null delegate and callers never need null checks.
        this.captureScreenshot = captureScreenshot ?? (() => { });
        this.startContinuousScreenshots = startContinuousScreenshots ?? (() => { });
        this.stopContinuousScreenshots = stopContinuousScreenshots ?? (() => { });
    }

    /// <summary>
    /// Gets the callback that stops the session.
    /// </summary>
    public Action Stop => this.stop;

    /// <summary>
    /// Gets the callback that releases session resources.
    /// </summary>
    public Action Shutdown => this.shutdown;

    /// <summary>
    /// Gets the callback that requests a one-shot screenshot.
    /// </summary>
    public Action CaptureScreenshot => this.captureScreenshot;

    /// <summary>
    /// Gets the callback that starts continuous screenshots.
    /// </summary>
    public Action StartContinuousScreenshots => this.startContinuousScreenshots;

    /// <summary>
    /// Gets the callback that stops continuous screenshots.
    /// </summary>
    public Action StopContinuousScreenshots => this.stopContinuousScreenshots;
}
