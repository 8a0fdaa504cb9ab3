/*
 * Batches UI state updates from any thread and applies them together on one WPF Dispatcher, then
 * calls a single render. Enqueue adds an update to a locked queue; only the first enqueue after a
 * drain posts a background callback, which waits the flush interval and then calls Flush. Flush
 * drains the queue under the lock, runs each update and the render outside it, and reposts itself
 * if work is still waiting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace SessionExport;

/// <summary>Applies high-frequency UI updates from a shared dispatcher pipeline.</summary>
// 渲染派发合并器：多源高频状态更新先进入共享队列，再由一个 Dispatcher 入口统一应用。
internal sealed class RefreshCoordinator
{
    private readonly Dispatcher _dispatcher;
    private readonly Action _render;
    private readonly Action<string>? _diagnosticTrace;
    private readonly TimeSpan _flushInterval;
    private readonly Queue<PendingUpdate> _updates = new();
    private readonly object _syncRoot = new();
    /// <summary>
    /// True from the moment a flush is requested until Flush drains the queue, so at most one
    /// callback per batch is pending.
    /// </summary>
    private bool _flushScheduled;

    public RefreshCoordinator(Dispatcher dispatcher, Action render, TimeSpan flushInterval, Action<string>? diagnosticTrace = null)
    {
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _render = render ?? throw new ArgumentNullException(nameof(render));
        _diagnosticTrace = diagnosticTrace;
        // Zero is allowed; the delay is then skipped.
        if (flushInterval < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(flushInterval), flushInterval, "Flush interval cannot be negative.");
        }

        _flushInterval = flushInterval;
    }

    public void Enqueue(Action update, string? diagnosticLabel = null)
    {
        ArgumentNullException.ThrowIfNull(update);
        lock (_syncRoot)
        {
            _updates.Enqueue(new PendingUpdate(update, diagnosticLabel));
            if (!string.IsNullOrWhiteSpace(diagnosticLabel))
            {
                _diagnosticTrace?.Invoke(string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    "Queued {0}; pending={1}.",
                    diagnosticLabel,
                    _updates.Count));
            }

            // Example: three Enqueue calls within one interval post one callback, and one Flush
            // applies all three updates and renders once.
            if (_flushScheduled)
            {
                return;
            }

            _flushScheduled = true;
        }

        // Posted after the lock is released, so the dispatcher call does not run while _syncRoot
        // is held.
        _ = _dispatcher.BeginInvoke(DispatcherPriority.Background, (Func<Task>)ScheduleFlushAfterDelayAsync);
    }

    internal void Flush()
    {
        var batch = new List<PendingUpdate>();
        lock (_syncRoot)
        {
            batch.Capacity = _updates.Count;
            while (_updates.TryDequeue(out var update))
            {
                batch.Add(update);
            }

            // Cleared before the updates run, so an Enqueue made during apply schedules its own
            // delayed flush.
            _flushScheduled = false;
        }

        if (batch.Count == 0)
        {
            return;
        }

        var labels = batch
            .Select(update => update.DiagnosticLabel)
            .Where(label => !string.IsNullOrWhiteSpace(label))
            .ToArray();
        if (labels.Length > 0)
        {
            _diagnosticTrace?.Invoke(string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "Applying count={0}; labels={1}.",
                batch.Count,
                string.Join(",", labels)));
        }

        // Runs in enqueue order, outside the lock.
        foreach (var update in batch)
        {
            update.Apply();
        }

        _render();
        if (labels.Length > 0)
        {
            _diagnosticTrace?.Invoke("Render requested.");
        }

        lock (_syncRoot)
        {
            // Reposts only when items remain and no flush is pending; this follow-up skips the
            // interval delay.
            if (_updates.Count == 0 || _flushScheduled)
            {
                return;
            }

            _flushScheduled = true;
        }

        _ = _dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)Flush);
    }

    private async Task ScheduleFlushAfterDelayAsync()
    {
        if (_flushInterval > TimeSpan.Zero)
        {
            // ConfigureAwait(true) resumes on the dispatcher context, so Flush runs on the
            // dispatcher thread.
            await Task.Delay(_flushInterval).ConfigureAwait(true);
        }

        Flush();
    }

    private sealed record PendingUpdate(Action Apply, string? DiagnosticLabel);
}
