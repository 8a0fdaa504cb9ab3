/*
 * Runs a collect delegate on a background loop at a fixed interval and hands its newest result to
 * callers who ask for a fresh snapshot. Each sample is stored twice: in a one-slot channel that
 * keeps only the newest unread item, and in a lock-guarded cache with the time it was stored. A
 * caller first takes any unread sample. If none is waiting, it waits briefly and then falls back
 * to the cached one marked stale, or to an unavailable snapshot if nothing was ever cached.
 * StartAsync must run before samples appear, and Dispose stops the loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.IosDeviceService.Sampling;

namespace App.Capture;

internal sealed class MetricSampler : IDisposable
{
    private static readonly TimeSpan DefaultCollectInterval = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Wait budget used when there is a cached snapshot and the caller passes no positive budget.
    /// FreshWaitTimeout below applies only before the first sample is cached.
    /// </summary>
    private static readonly TimeSpan DefaultFreshSnapshotWaitTimeout = TimeSpan.FromMilliseconds(75);
    private static readonly TimeSpan FreshWaitTimeout = TimeSpan.FromMilliseconds(50);
    private static readonly TimeSpan ShutdownTimeout = TimeSpan.FromSeconds(1);

    private readonly Func<IosMetricSnapshot> collect;
    private readonly string sessionId;
    private readonly TimeSpan collectInterval;
    private readonly CancellationTokenSource cancellation;
    /// <summary>
    /// Capacity one with DropOldest means an unread sample is replaced by the next one, so a reader
    /// only ever sees the newest sample.
    /// </summary>
    private readonly Channel<IosMetricSnapshot> freshSnapshots = Channel.CreateBounded<IosMetricSnapshot>(new BoundedChannelOptions(1)
    {
        FullMode = BoundedChannelFullMode.DropOldest,
        SingleReader = true,
        SingleWriter = true
    });
    /// <summary>
    /// Guards lastFreshSnapshot and lastFreshAtUnixMilliseconds so the loop and readers see them as
    /// a pair.
    /// </summary>
    private readonly object cacheLock = new();
    private Task? collectTask;
    private IosMetricSnapshot? lastFreshSnapshot;
    private long? lastFreshAtUnixMilliseconds;

    public MetricSampler(Func<IosMetricSnapshot> collect, string sessionId, TimeSpan collectInterval, CancellationToken cancellation)
    {
        this.collect = collect ?? throw new ArgumentNullException(nameof(collect));
        this.sessionId = sessionId;
        // A zero or negative interval falls back to one second, so the loop never spins without a
        // delay.
        this.collectInterval = collectInterval > TimeSpan.Zero ? collectInterval : DefaultCollectInterval;
        // A linked source lets Dispose stop the loop without cancelling the caller's token, while
        // the caller's cancellation still stops it.
        this.cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
    }

    public double LastCollectElapsedMs { get; private set; }

    public Task StartAsync()
    {
        // The ??= keeps repeated calls from starting a second loop. The method returns at once
        // without waiting for a first sample.
        collectTask ??= Task.Run(CollectLoopAsync, CancellationToken.None);
        return Task.CompletedTask;
    }

    public async Task<IosMetricSnapshot> GetFreshSnapshotAsync(CancellationToken cancellationToken, TimeSpan? freshSnapshotWaitTimeout = null)
    {
        if (freshSnapshots.Reader.TryRead(out IosMetricSnapshot? snapshotAfterWait))
        {
            return MarkCacheState(snapshotAfterWait, stale: false);
        }

        if (TryGetLastFreshSnapshot(out IosMetricSnapshot? lastFresh))
        {
            // Do not wait behind one slow device sample: use a capture that
            // completes within this call's wait budget, otherwise return the
            // newest cached snapshot marked stale.
            TimeSpan waitBudget = freshSnapshotWaitTimeout is { } requested && requested > TimeSpan.Zero ? requested : DefaultFreshSnapshotWaitTimeout;
            using CancellationTokenSource waitCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // A null or non-positive budget becomes 75 ms, and a request of 200 ms waits up to 200
            // ms.
            waitCancellation.CancelAfter(waitBudget);
            try
            {
                IosMetricSnapshot completedSnapshot = await freshSnapshots.Reader.ReadAsync(waitCancellation.Token);
                return MarkCacheState(completedSnapshot, stale: false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Only the budget timeout reaches here. If the caller's own token was cancelled,
                // OperationCanceledException propagates.
                if (TryGetLastFreshSnapshot(out IosMetricSnapshot? latestFresh))
                {
                    return MarkCacheState(latestFresh!, stale: true);
                }
            }
            catch (ChannelClosedException)
            {
                // The channel closes once the loop has ended, so no new sample can come and the
                // cached one is returned as stale.
                return MarkCacheState(lastFresh!, stale: true);
            }
        }

        using CancellationTokenSource readCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // With nothing cached yet, the wait is capped at 50 ms.
        readCancellation.CancelAfter(FreshWaitTimeout);
        try
        {
            IosMetricSnapshot freshSnapshot = await freshSnapshots.Reader.ReadAsync(readCancellation.Token);
            return MarkCacheState(freshSnapshot, stale: false);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // If no first sample arrives within the wait, an unavailable snapshot is returned
            // instead of throwing.
            return Unavailable(sessionId, FreshWaitTimeout);
        }
        catch (ChannelClosedException)
        {
            return Unavailable(sessionId, FreshWaitTimeout);
        }
    }

    public void Dispose()
    {
        cancellation.Cancel();
        try
        {
            // The wait is capped at one second, so a collect call that hangs cannot block disposal
            // for longer.
            collectTask?.Wait(ShutdownTimeout);
        }
        catch
        {
            // Disposal must not fail during process or session shutdown.
        }
        finally
        {
            cancellation.Dispose();
        }
    }

    private async Task CollectLoopAsync()
    {
        try
        {
            while (!cancellation.IsCancellationRequested)
            {
                long started = Stopwatch.GetTimestamp();
                IosMetricSnapshot snapshot = collect();
                // Only the collect call is timed, not the delay between samples.
                LastCollectElapsedMs = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
                // The cache is updated before the channel write, so a reader that takes this
                // sample computes its age from this sample's timestamp.
                CacheLastFreshSnapshot(snapshot);
                // With DropOldest and capacity one, this write succeeds while the channel is open
                // and replaces any unread sample.
                freshSnapshots.Writer.TryWrite(snapshot);
                try
                {
                    await Task.Delay(collectInterval, cancellation.Token);
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                {
                    break;
                }
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Cancellation during shutdown ends the loop quietly.
        }
        catch (Exception exception)
        {
            // An exception from collect ends the loop for good. Readers still get one unavailable
            // snapshot through the channel before it completes.
            freshSnapshots.Writer.TryWrite(Unavailable(sessionId, exception));
        }
        finally
        {
            // Completing the channel makes pending and later reads throw ChannelClosedException
            // once any remaining item is taken.
            freshSnapshots.Writer.TryComplete();
        }
    }

    private void CacheLastFreshSnapshot(IosMetricSnapshot snapshot)
    {
        lock (cacheLock)
        {
            lastFreshSnapshot = snapshot;
            lastFreshAtUnixMilliseconds = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
    }

    private bool TryGetLastFreshSnapshot(out IosMetricSnapshot? snapshot)
    {
        lock (cacheLock)
        {
            if (lastFreshSnapshot is null)
            {
                snapshot = null;
                return false;
            }

            snapshot = lastFreshSnapshot;
            return true;
        }
    }

    /// <summary>
    /// Copies both counter dictionaries, so the snapshot passed in is left unchanged. The same
    /// stale flag and age are written into each copy.
    /// </summary>
    private IosMetricSnapshot MarkCacheState(IosMetricSnapshot snapshot, bool stale)
    {
        Dictionary<string, double> gpuCounters = snapshot.GpuCounters is null
            ? new Dictionary<string, double>(StringComparer.Ordinal)
            : new Dictionary<string, double>(snapshot.GpuCounters, StringComparer.Ordinal);
        Dictionary<string, double> diagnostics = snapshot.Diagnostics is null
            ? new Dictionary<string, double>(StringComparer.Ordinal)
            : new Dictionary<string, double>(snapshot.Diagnostics, StringComparer.Ordinal);
        long ageMilliseconds = 0;
        lock (cacheLock)
        {
            if (lastFreshAtUnixMilliseconds is long lastFreshAt)
            {
                // The age runs from the last cache time, not from when this snapshot was taken.
                // For example, a value cached at 1000 and read at 1075 gives 75. Math.Max keeps
                // the age at zero if the clock moves backwards.
                ageMilliseconds = Math.Max(0, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - lastFreshAt);
            }
        }

        gpuCounters[ClientInvariantResourceRuntime.Get(1476539963)] = stale ? 1 : 0;
        gpuCounters[ClientInvariantResourceRuntime.Get(1357120801)] = ageMilliseconds;
        diagnostics[ClientInvariantResourceRuntime.Get(1476539963)] = stale ? 1 : 0;
        diagnostics[ClientInvariantResourceRuntime.Get(1357120801)] = ageMilliseconds;
        return snapshot with { GpuCounters = gpuCounters, Diagnostics = diagnostics };
    }

    /// <summary>
    /// Starts from the PhaseTracker counters for the session, adds fixed entries and the wait in
    /// milliseconds, and copies the result into Diagnostics with one more entry.
    /// </summary>
    private static IosMetricSnapshot Unavailable(string sessionId, TimeSpan waitTimeout)
    {
        var counters = new Dictionary<string, double>(PhaseTracker.GetCounters(sessionId), StringComparer.Ordinal)
        {
            [ClientInvariantResourceRuntime.Get(1472148945)] = 0,
            [ClientInvariantResourceRuntime.Get(1547349430)] = 1,
            [ClientInvariantResourceRuntime.Get(1313196596)] = waitTimeout.TotalMilliseconds,
        };
        return IosMetricSnapshot.Unavailable(ClientInvariantResourceRuntime.Get(1657820178), ClientInvariantResourceRuntime.Get(1547593216)) with
        {
            GpuCounters = counters,
            Diagnostics = new Dictionary<string, double>(counters, StringComparer.Ordinal)
            {
                [ClientInvariantResourceRuntime.Get(1636831618)] = 0,
            },
        };
    }

    /// <summary>
    /// Records only the length of the exception message as a number, since the dictionaries hold
    /// doubles.
    /// </summary>
    private static IosMetricSnapshot Unavailable(string sessionId, Exception exception)
    {
        var counters = new Dictionary<string, double>(PhaseTracker.GetCounters(sessionId), StringComparer.Ordinal)
        {
            [ClientInvariantResourceRuntime.Get(1472148945)] = 0,
            [ClientInvariantResourceRuntime.Get(1403596286)] = 1,
        };
        return IosMetricSnapshot.Unavailable(ClientInvariantResourceRuntime.Get(1526113671), ClientInvariantResourceRuntime.Get(1547593216)) with
        {
            GpuCounters = counters,
            Diagnostics = new Dictionary<string, double>(counters, StringComparer.Ordinal)
            {
                [ClientInvariantResourceRuntime.Get(1636831618)] = 0,
                [ClientInvariantResourceRuntime.Get(1561180091)] = 1,
                [ClientInvariantResourceRuntime.Get(1641791480)] = exception.Message.Length,
            },
        };
    }
}
