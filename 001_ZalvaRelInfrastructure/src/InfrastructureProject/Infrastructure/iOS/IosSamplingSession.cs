using ZalvaRel.Application.Sessions;
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.Infrastructure.iOS;

/// <summary>Owns a running iOS sampling process and exposes its completion and screenshot controls.</summary>
public sealed class IosSamplingSession : IDisposable
{
    /// <summary>Initializes a new iOS sampling session.</summary>
    public IosSamplingSession(
        IIosProcessSession processSession,
        Func<Func<bool>, Task<IosSamplingCompletion>> pumpFactory,
        Action? captureScreenshot = null,
        Action? startContinuousScreenshots = null,
        Action? stopContinuousScreenshots = null)
    {
        this.processSession = processSession ?? throw new ArgumentNullException(ClientTextResourceRuntime.GetSourceText(822142749));
        ArgumentNullException.ThrowIfNull(pumpFactory);
        // A missing screenshot action becomes a no-op, so the public screenshot methods can always
        // be called.
        this.captureScreenshot = captureScreenshot ?? (() => { });
        this.startContinuousScreenshots = startContinuousScreenshots ?? (() => { });
        this.stopContinuousScreenshots = stopContinuousScreenshots ?? (() => { });
        // The pump starts inside the constructor, so samples may arrive before the constructor
        // returns. The completion field is assigned last.
        completion = pumpFactory(IsStopRequested);
    }

    /// <summary>Completion task.</summary>
    public Task<IosSamplingCompletion> Completion => completion;

    /// <summary>Gets a value indicating whether a stop was requested.</summary>
    public bool StoppedByUser => IsStopRequested();

    /// <summary>Requests a single screenshot.</summary>
    public void CaptureScreenshot()
    {
        captureScreenshot();
    }

    /// <summary>Starts continuous screenshot streaming to the host.</summary>
    public void StartContinuousScreenshots()
    {
        startContinuousScreenshots();
    }

    /// <summary>Stops continuous screenshot streaming.</summary>
    public void StopContinuousScreenshots()
    {
        stopContinuousScreenshots();
    }

    /// <summary>Requests the running operation to stop.</summary>
    public void RequestStop()
    {
        // The flag is set before the process is disposed. The pump, woken by the disposal, then
        // sees the stop and reports Stopped instead of a failure.
        Interlocked.Exchange(ref stopRequested, 1);
        processSession.Dispose();
    }

    private readonly IIosProcessSession processSession;
    private readonly Action captureScreenshot;
    private readonly Action startContinuousScreenshots;
    private readonly Action stopContinuousScreenshots;

    /// <summary>Releases resources or stops work owned by this object.</summary>
    public void Dispose()
    {
        // Only the first Dispose call proceeds. RequestStop itself is not guarded and disposes the
        // process on every call.
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }

        RequestStop();
        try
        {
            // Waits at most one second. If the pump is still running, Dispose returns anyway. A
            // faulted task's exception is swallowed.
            Completion.Wait(TimeSpan.FromSeconds(1));
        }
        catch (AggregateException)
        {
        }
    }

    private int disposed;
    private int stopRequested;
    private readonly Task<IosSamplingCompletion> completion;

    private bool IsStopRequested()
    {
        // The volatile read pairs with Interlocked.Exchange, so the pump thread sees a stop set
        // from another thread.
        return Volatile.Read(ref stopRequested) != 0;
    }
}
