/*
 * Runs a tunnel prewarm delegate on the thread pool for a device id and shares the running attempt
 * among callers asking for the same id. A single entry, guarded by gate, holds the latest attempt.
 * A call for the same id while that attempt is still running gets the same task. A different id or
 * a finished attempt starts a fresh one, replacing the entry without stopping the earlier task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZalvaRel.Infrastructure.iOS.Native;

namespace JsonContexts;

internal sealed class PrewarmCoordinator
{
    private readonly object gate = new();
    private readonly Func<string, IosTunnelPrewarmResult> prewarm;
    /// <summary>
    /// Latest attempt; the code shown only ever replaces it and never sets it back to null.
    /// </summary>
    private PrewarmEntry? flight;

    internal PrewarmCoordinator(Func<string, IosTunnelPrewarmResult> prewarm)
    {
        this.prewarm = prewarm ?? throw new ArgumentNullException(nameof(prewarm));
    }

    public Task<IosTunnelPrewarmResult> Prewarm(string udid)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(udid);

        lock (gate)
        {
            if (flight is not null && string.Equals(flight.Udid, udid, StringComparison.Ordinal) && !flight.Task.IsCompleted)
            {
                return flight.Task;
            }

            flight = Start(udid);
            return flight.Task;
        }
    }

    public async Task<IosTunnelPrewarmResult> PrewarmAsync(string udid, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(udid);

        Task<IosTunnelPrewarmResult> currentTask;
        var ownsCurrentAttempt = false;
        lock (gate)
        {
            var reusePublishedReadyFlight = flight is not null
                && string.Equals(flight.Udid, udid, StringComparison.Ordinal)
                && !flight.Task.IsCompleted;
            ownsCurrentAttempt = !reusePublishedReadyFlight;
            if (!reusePublishedReadyFlight)
            {
                flight = Start(udid);
            }

            currentTask = flight!.Task;
        }

        // Cancellation only ends this wait; the prewarm task keeps running and stays shared with
        // other callers.
        var result = await currentTask.WaitAsync(cancellationToken);
        // A caller that started the attempt returns its result as is, while one that joined
        // another caller's attempt and saw it fail retries once.
        if (result.Success || ownsCurrentAttempt)
        {
            return result;
        }

        lock (gate)
        {
            // A new attempt starts only if the entry still holds the failed task or belongs to
            // another id. If another caller already replaced it for this id, that newer task is
            // awaited instead.
            if (flight is null || !string.Equals(flight.Udid, udid, StringComparison.Ordinal) || ReferenceEquals(flight.Task, currentTask))
            {
                flight = Start(udid);
            }

            currentTask = flight.Task;
        }

        var retryResult = await currentTask.WaitAsync(cancellationToken);
        return retryResult;
    }

    private PrewarmEntry Start(string udid)
    {
        // Delegate exceptions become a result carrying the exception message, so the shared task
        // completes instead of faulting for every waiter.
        var state = new PrewarmEntry(udid, Task.Run(() =>
        {
            try
            {
                return prewarm(udid);
            }
            catch (Exception exception)
            {
                return new IosTunnelPrewarmResult(false, null, 0, exception.Message);
            }
        }));
        return state;
    }

    private sealed record PrewarmEntry(string Udid, Task<IosTunnelPrewarmResult> Task);
}
