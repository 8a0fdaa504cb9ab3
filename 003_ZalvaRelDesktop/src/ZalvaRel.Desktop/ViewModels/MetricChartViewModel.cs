/*
 * Keeps a metric chart's selection summary, visible time window and overlay placement in step with
 * its series. When series are added or removed, per-series PropertyChanged handlers are moved
 * over, times are marked dirty and the selection summary is rebuilt. A zero-width selection shows
 * hover rows for one instant; any other selection passes per-series summaries to
 * ComputeTimelineOrigin. The visible range depends on visibleRangeMode, and ClampTimeRange
 * enforces a minimum window. UpdateZoomRange writes normalised bounds back into the fields and
 * raises a fixed batch of property-change notifications.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using App.Resources;
using ZalvaRel.Contracts.Messages;
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.Desktop;

public sealed partial class MetricChartViewModel : INotifyPropertyChanged
{
    private void RefreshSelectionSummary()
    {
        // While a selection is still in progress or the summary is hidden, SelectedFrameRows and
        // the timeline origin are left unchanged.
        if (IsSelectionInProgress || !IsSelectionSummaryVisible)
        {
            return;
        }

        // A zero-width selection counts as a single instant: it shows hover rows at that time and
        // gives ComputeTimelineOrigin an empty summary list.
        if (IsSelectionCollapsed() && SelectionStartSeconds is not null)
        {
            SelectedFrameRows = GetHoverRows(SelectionStartSeconds.Value);
            ComputeTimelineOrigin(System.Array.Empty<MetricSelectionSummary>());
            return;
        }

        // Frame rows are cleared so that a range selection shows only its summaries.
        SelectedFrameRows = System.Array.Empty<MetricHoverRow>();
        ComputeTimelineOrigin(GetSelectionSummaries());
    }

    private void OnSeriesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs eventArgs)
    {
        _ = sender;
        if (eventArgs.OldItems is not null)
        {
            // Removed series are unsubscribed so they stop triggering refreshes; the foreach cast
            // throws if an item is not a MetricSeriesViewModel.
            foreach (MetricSeriesViewModel series in eventArgs.OldItems)
            {
                series.PropertyChanged -= OnSeriesPropertyChanged;
            }
        }

        if (eventArgs.NewItems is not null)
        {
            foreach (MetricSeriesViewModel series in eventArgs.NewItems)
            {
                series.PropertyChanged += OnSeriesPropertyChanged;
            }
        }

        // Any change to the series set changes the sample times, so times are marked dirty before
        // the summary is recomputed.
        MarkTimesDirty();
        RefreshSelectionSummary();
    }

    private void OnSeriesPropertyChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        _ = sender;
        var propertyName = eventArgs.PropertyName;
        // Only these two property names cause a refresh; any other series property change is
        // ignored.
        if (propertyName == StringTable.ResourceString388() || propertyName == StringTable.ResourceString389())
        {
            MarkTimesDirty();
            RefreshSelectionSummary();
        }
    }

    private bool IsSelectionCollapsed()
    {
        // Both ends must be set, and the double.Epsilon tolerance makes this an exact-equality
        // check in practice.
        return SelectionStartSeconds.HasValue
            && SelectionEndSeconds.HasValue
            && Math.Abs(SelectionStartSeconds.Value - SelectionEndSeconds.Value) <= double.Epsilon;
    }

    /// <summary>
    /// Stores where the selection overlay is drawn; the hover overlay below works the same way.
    /// </summary>
    internal void SetSelectionOverlay(HorizontalAlignment overlayAlignment, Thickness overlayMargin)
    {
        SelectionOverlayHorizontalAlignment = overlayAlignment;
        SelectionOverlayMargin = overlayMargin;
    }

    internal void SetHoverOverlay(HorizontalAlignment overlayAlignment, Thickness overlayMargin)
    {
        HoverOverlayHorizontalAlignment = overlayAlignment;
        HoverOverlayMargin = overlayMargin;
    }

    internal void SetRecordingMarkers(IEnumerable<RecordingMarker> markers)
    {
        // ToArray takes a snapshot, so later changes to the source sequence do not reach
        // RecordingMarkers.
        RecordingMarkers = markers.ToArray();
    }

    private (double Start, double End) ResolveViewportRange()
    {
        // Primary shows the whole timeline, Tertiary keeps the stored start but pins the end to
        // the timeline end, and any other mode uses both stored bounds.
        return visibleRangeMode switch
        {
            SampleKind.Primary => (0.0, TimelineEndSeconds),
            SampleKind.Tertiary => ClampTimeRange(visibleStartSeconds, TimelineEndSeconds),
            _ => ClampTimeRange(visibleStartSeconds, visibleEndSeconds),
        };
    }

    private (double Start, double End) ClampTimeRange(double requestedStart, double requestedEnd)
    {
        var maximumSeconds = MaximumTimeSeconds;
        // The minimum window is 1 second, or the timeline length if that is shorter, but never
        // less than 0.001; for example a maximum of 0.4 gives 0.4, and 0 gives 0.001.
        var minimumWindow = Math.Min(1.0, Math.Max(0.001, maximumSeconds));
        // Swapped inputs are put in order first, then both ends are clamped to [0, maximum].
        var start = Math.Clamp(Math.Min(requestedStart, requestedEnd), 0.0, maximumSeconds);
        var end = Math.Clamp(Math.Max(requestedStart, requestedEnd), 0.0, maximumSeconds);
        if (end - start >= minimumWindow)
        {
            return (start, end);
        }

        // A window that is too narrow at the start grows to the right: with a maximum of 10, (0,
        // 0.3) becomes (0, 1).
        if (start <= 0.0)
        {
            return (0.0, Math.Min(maximumSeconds, minimumWindow));
        }

        // A window that is too narrow at the end grows to the left: (9.8, 10) becomes (9, 10).
        if (end >= maximumSeconds)
        {
            return (Math.Max(0.0, maximumSeconds - minimumWindow), maximumSeconds);
        }

        // Otherwise the window is re-centred: (4.2, 4.4) has centre 4.3 and becomes (3.8, 4.8).
        var center = (start + end) / 2.0;
        start = Math.Max(0.0, center - minimumWindow / 2.0);
        end = Math.Min(maximumSeconds, start + minimumWindow);
        // Start is recomputed from the clamped end so the window keeps its minimum width.
        start = Math.Max(0.0, end - minimumWindow);
        return (start, end);
    }

    private void UpdateZoomRange()
    {
        // Primary mode stores no bounds to normalise, so only notifications are raised.
        if (visibleRangeMode == SampleKind.Primary)
        {
            RaiseAllPropertyChanged();
            return;
        }

        var range = visibleRangeMode == SampleKind.Tertiary
            ? ClampTimeRange(visibleStartSeconds, TimelineEndSeconds)
            : ClampTimeRange(visibleStartSeconds, visibleEndSeconds);
        // A zoom that covers the whole timeline switches back to Primary and zeroes the stored
        // bounds.
        if (IsFullRange(range.Start, range.End))
        {
            visibleRangeMode = SampleKind.Primary;
            visibleStartSeconds = 0.0;
            visibleEndSeconds = 0.0;
            RaiseAllPropertyChanged();
            return;
        }

        // If the bounds are unchanged the fields are not rewritten, but bindings are still
        // notified.
        if (Math.Abs(visibleStartSeconds - range.Start) <= double.Epsilon
            && Math.Abs(visibleEndSeconds - range.End) <= double.Epsilon)
        {
            RaiseAllPropertyChanged();
            return;
        }

        visibleStartSeconds = range.Start;
        visibleEndSeconds = range.End;
        RaiseAllPropertyChanged();
    }

    private bool IsFullRange(double start, double end)
    {
        return start <= double.Epsilon && end >= TimelineEndSeconds - double.Epsilon;
    }

    private void RaiseAllPropertyChanged()
    {
        // Eleven notifications are raised, one for each property name from the string table, so
        // that bindings re-read those properties.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.ResourceString276()));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.ResourceString277()));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.ResourceString434()));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.ResourceString435()));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.ResourceString436()));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.ResourceString437()));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.ResourceString385()));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.ResourceString386()));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.ResourceString438()));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.ResourceString439()));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.ResourceString440()));
    }

    /// <summary>
    /// A static table of nine localized labels, read from the text resource runtime by numeric id.
    /// </summary>
    private static readonly string[] localizedLabels =
    {
        ClientTextResourceRuntime.GetSourceText(222325043), ClientTextResourceRuntime.GetSourceText(155878834), ClientTextResourceRuntime.GetSourceText(151255512), ClientTextResourceRuntime.GetSourceText(126023183), ClientTextResourceRuntime.GetSourceText(472080863), ClientTextResourceRuntime.GetSourceText(328425398), ClientTextResourceRuntime.GetSourceText(244565649), ClientTextResourceRuntime.GetSourceText(163086982), ClientTextResourceRuntime.GetSourceText(116494299),
    };

    /// <summary>
    /// A fixed palette of eight colours; FromRgb makes each one fully opaque.
    /// </summary>
    private static readonly Color[] seriesPalette =
    {
        Color.FromRgb(209, 27, 34),
        Color.FromRgb(35, 57, 72),
        Color.FromRgb(69, 154, 163),
        Color.FromRgb(225, 129, 88),
        Color.FromRgb(83, 111, 182),
        Color.FromRgb(106, 153, 78),
        Color.FromRgb(138, 89, 168),
        Color.FromRgb(192, 122, 45),
    };

    private sealed record CounterPointEntry(double RelativeSeconds, GpuSemanticCounter Counter, SemanticMetricGroup Group);

    private sealed record CustomMetricHover(double RelativeSeconds, UnityCustomMetricPoint Point);

    private sealed record CounterEntry(double RelativeSeconds, string Key, double Value);

    private sealed record ChartEntry(
        double RelativeSeconds,
        string SectionTitle,
        string ChartTitle,
        string DisplayName,
        int Order,
        double Value);

    /// <summary>
    /// A public marker at a time in seconds with its kind; SetRecordingMarkers stores these as an
    /// array.
    /// </summary>
    public sealed record RecordingMarker(double Seconds, RecordingMarkerKind Kind);
}
