/*
 * Backs one metric chart in the desktop UI. It holds the chart's series, Y range, hover state,
 * selection and visible time window, and raises property-change notifications so bound views
 * re-read them. A selection runs through BeginSelection, then UpdateSelection, then
 * CommitSelection: a collapsed selection becomes per-frame rows, and a span becomes summaries. The
 * visible window is either the full range (mode Primary, stored as 0..0) or a clamped manual
 * range. A chart that matches another by title, unit and series names can take over that chart's
 * points through CopyStateFrom. The static BuildSections turns a session timeline into chart
 * sections.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using App.Resources;
using JsonContexts;
using ZalvaRel.Application.Sessions;
using ZalvaRel.Contracts.Devices;
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.Desktop;

public sealed partial class MetricChartViewModel : INotifyPropertyChanged
{
    private readonly string title;
    private readonly string unit;
    /// <summary>
    /// Same instance exposed as Series; it is filled from the constructor argument and hooked for
    /// change events.
    /// </summary>
    private readonly ObservableCollection<MetricSeriesViewModel> series;
    /// <summary>
    /// MinimumY and MaximumY change only through private setters, such as from CopyStateFrom.
    /// </summary>
    private double minimumY;
    private double maximumY;
    private bool isVisible = true;
    /// <summary>
    /// The two endpoints may be stored in either order, and consumers order them with Min/Max. Null
    /// on either side means there is no complete selection.
    /// </summary>
    private double? selectionStartSeconds;
    private double? selectionEndSeconds;
    private string hoverText = string.Empty;
    private double? hoverSeconds;
    private IReadOnlyList<MetricHoverRow> hoverRows = Array.Empty<MetricHoverRow>();
    private IReadOnlyList<MetricHoverRow> selectedFrameRows = Array.Empty<MetricHoverRow>();
    private bool isPointerOver;
    private bool isSelectionSummaryVisible;
    private bool isSelectionInProgress;
    private IReadOnlyList<MetricSelectionSummary> selectionSummaries = Array.Empty<MetricSelectionSummary>();
    /// <summary>
    /// Acts as a lower bound for TimelineEndSeconds, which takes the larger of this and the last
    /// sample time.
    /// </summary>
    private double timelineMaximumTimeSeconds2;
    private double[] cachedTimes = Array.Empty<double>();
    private bool isInteractive = true;
    /// <summary>
    /// Read back only through the internal SelectionSummaryRefreshCount.
    /// </summary>
    private int selectionRevision;
    /// <summary>
    /// Primary means the full range, with both visible bounds kept at 0. Any other mode means the
    /// bounds hold a manual window.
    /// </summary>
    private SampleKind visibleRangeMode = SampleKind.Primary;
    private double visibleStartSeconds;
    private double visibleEndSeconds;
    private HorizontalAlignment selectionOverlayHorizontalAlignment = HorizontalAlignment.Left;
    private Thickness selectionOverlayMargin = new(72, 42, 0, 0);
    private HorizontalAlignment hoverOverlayHorizontalAlignment = HorizontalAlignment.Left;
    private Thickness hoverOverlayMargin = new(72, 42, 0, 0);
    private IReadOnlyList<RecordingMarker> recordingMarkers = Array.Empty<RecordingMarker>();
    /// <summary>
    /// Resolved once from the title at construction. DisplayTitle passes it to ResolveText with
    /// Title on each read.
    /// </summary>
    private readonly int? displayTitleId;

    public MetricChartViewModel(
        string title,
        string unit,
        double minimumY,
        double maximumY,
        IEnumerable<MetricSeriesViewModel> series,
        double timelineMaximumTimeSeconds = 0)
    {
        this.title = title;
        displayTitleId = ResourceResolver.ResolveResourceId(title, ClientInvariantResourceRuntime.Get(1463548543));
        this.unit = unit;
        this.minimumY = minimumY;
        this.maximumY = maximumY;
        timelineMaximumTimeSeconds2 = timelineMaximumTimeSeconds;
        this.series = new ObservableCollection<MetricSeriesViewModel>(series);
        // Only the initial items are hooked directly below; later changes to the collection go
        // through OnSeriesCollectionChanged.
        Series.CollectionChanged += OnSeriesCollectionChanged;
        foreach (var item in Series)
            item.PropertyChanged += OnSeriesPropertyChanged;
        // Lets the chart re-announce its localized text when the shared localizer service reports
        // a change.
        Localizer.Service.PropertyChanged += OnServicePropertyChanged;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public string Title => title;
    public string DisplayTitle => ResourceResolver.ResolveText(displayTitleId, Title);
    public string Unit => unit;
    /// <summary>
    /// Formatted on every read, so it reflects the current culture whenever its change is raised.
    /// </summary>
    public string SeriesCountLabel => Localizer.Service.Format(553175155, Series.Count);

    private void OnServicePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Ignores every service property except one name; for that one, it re-raises six of this
        // chart's own property names.
        if (e.PropertyName != ClientInvariantResourceRuntime.Get(1609364645))
            return;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.ResourceString393()));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.ResourceString394()));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.ResourceString395()));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.ResourceString396()));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.ResourceString397()));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.ResourceString398()));
    }

    public double MinimumY
    {
        get => minimumY;
        private set => SetField(ref minimumY, value, StringTable.ResourceString382());
    }

    public double MaximumY
    {
        get => maximumY;
        private set => SetField(ref maximumY, value, StringTable.ResourceString383());
    }

    public ObservableCollection<MetricSeriesViewModel> Series => series;

    public bool IsVisible
    {
        get => isVisible;
        set => SetField(ref isVisible, value, StringTable.ResourceString388());
    }

    public double? SelectionStartSeconds
    {
        get => selectionStartSeconds;
        set
        {
            // SetField returns false when the value is unchanged, so derived properties are raised
            // only on a real change.
            if (SetField(ref selectionStartSeconds, value, StringTable.ResourceString274()))
                RaiseDerivedPropertiesChanged();
        }
    }

    public double? SelectionEndSeconds
    {
        get => selectionEndSeconds;
        set
        {
            if (SetField(ref selectionEndSeconds, value, StringTable.ResourceString275()))
                RaiseDerivedPropertiesChanged();
        }
    }

    public string HoverText
    {
        get => hoverText;
        set
        {
            if (!SetField(ref hoverText, value, StringTable.ResourceString399()))
                return;

            // HoverText, HoverSeconds, HoverRows and IsPointerOver each raise this same extra name
            // after a change, so one dependent value is re-evaluated.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.ResourceString400()));
        }
    }

    public double? HoverSeconds
    {
        get => hoverSeconds;
        set
        {
            if (!SetField(ref hoverSeconds, value, StringTable.ResourceString384()))
                return;

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.ResourceString400()));
        }
    }

    public IReadOnlyList<MetricHoverRow> HoverRows
    {
        get => hoverRows;
        set
        {
            if (!SetField(ref hoverRows, value, StringTable.ResourceString395()))
                return;

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.ResourceString400()));
        }
    }

    public IReadOnlyList<MetricHoverRow> SelectedFrameRows
    {
        get => selectedFrameRows;
        private set => SetField(ref selectedFrameRows, value, StringTable.ResourceString396());
    }

    public bool IsPointerOver
    {
        get => isPointerOver;
        set
        {
            if (!SetField(ref isPointerOver, value, StringTable.ResourceString401()))
                return;

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.ResourceString400()));
        }
    }

    public bool IsSelectionSummaryVisible
    {
        get => isSelectionSummaryVisible;
        set
        {
            if (!SetField(ref isSelectionSummaryVisible, value, StringTable.ResourceString402()))
                return;

            // IsSelectionSummaryVisible and IsSelectionInProgress share this extra notification.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.ResourceString403()));
        }
    }

    public bool IsSelectionInProgress
    {
        get => isSelectionInProgress;
        set
        {
            if (!SetField(ref isSelectionInProgress, value, StringTable.ResourceString278()))
                return;

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.ResourceString403()));
        }
    }

    /// <summary>
    /// True only while the pointer is over the chart and there is either non-blank hover text or at
    /// least one hover row.
    /// </summary>
    public bool IsHoverOverlayVisible => IsPointerOver &&
                                         (!string.IsNullOrWhiteSpace(HoverText) || HoverRows.Count > 0);

    /// <summary>
    /// Both endpoints must be equal within double.Epsilon. For example, 12 and 12 gives true, while
    /// 12 and 12.5 gives false.
    /// </summary>
    public bool HasSingleFrameSelection =>
        IsSelectionSummaryVisible &&
        SelectionStartSeconds.HasValue &&
        SelectionEndSeconds.HasValue &&
        Math.Abs(SelectionStartSeconds.Value - SelectionEndSeconds.Value) <= double.Epsilon;
    /// <summary>
    /// Each read calls ResolveViewportRange again, so reading both bounds resolves the range twice.
    /// </summary>
    public double VisibleStartSeconds => ResolveViewportRange().Item1;
    public double VisibleEndSeconds => ResolveViewportRange().Item2;
    public bool IsVisibleTimeRangeManual => visibleRangeMode != SampleKind.Primary;
    public bool HasTimelineData => TimelineEndSeconds > double.Epsilon;
    public double TimeAxisStartSeconds => IsVisibleTimeRangeManual ? VisibleStartSeconds : 0;
    /// <summary>
    /// In full-range mode the axis spans at least 60 seconds. A timeline ending at 20 s shows
    /// 0..60, and one ending at 300 s shows 0..300.
    /// </summary>
    public double TimeAxisEndSeconds => IsVisibleTimeRangeManual ? VisibleEndSeconds : Math.Max(60, MaximumTimeSeconds);
    /// <summary>
    /// The 0.001 floor keeps the duration positive even when start and end coincide.
    /// </summary>
    public double TimeAxisDurationSeconds => Math.Max(0.001, TimeAxisEndSeconds - TimeAxisStartSeconds);
    public string VisibleRangeText => string.Format(
        CultureInfo.CurrentCulture,
        ClientInvariantResourceRuntime.Get(1670908749),
        FormatDuration(VisibleStartSeconds),
        FormatDuration(VisibleEndSeconds));

    public HorizontalAlignment SelectionOverlayHorizontalAlignment
    {
        get => selectionOverlayHorizontalAlignment;
        private set => SetField(ref selectionOverlayHorizontalAlignment, value, StringTable.ResourceString404());
    }

    public Thickness SelectionOverlayMargin
    {
        get => selectionOverlayMargin;
        private set => SetField(ref selectionOverlayMargin, value, StringTable.ResourceString405());
    }

    public HorizontalAlignment HoverOverlayHorizontalAlignment
    {
        get => hoverOverlayHorizontalAlignment;
        private set => SetField(ref hoverOverlayHorizontalAlignment, value, StringTable.ResourceString406());
    }

    public Thickness HoverOverlayMargin
    {
        get => hoverOverlayMargin;
        private set => SetField(ref hoverOverlayMargin, value, StringTable.ResourceString407());
    }

    public IReadOnlyList<RecordingMarker> RecordingMarkers
    {
        get => recordingMarkers;
        private set => SetField(ref recordingMarkers, value, StringTable.ResourceString387());
    }

    public void BeginSelection(double seconds)
    {
        // Starts a zero-width selection at the given second and hides any summary from the
        // previous selection.
        IsSelectionInProgress = true;
        IsSelectionSummaryVisible = false;
        SetSelection2(seconds, seconds, true);
    }

    public void UpdateSelection(double seconds)
    {
        // Keeps the existing start. If there is none, the given second becomes both endpoints.
        SetSelection2(SelectionStartSeconds ?? seconds, seconds, false);
    }

    public void CommitSelection()
    {
        // With no complete selection, the frame rows and summaries are emptied and the summary
        // stays hidden.
        if (!SelectionStartSeconds.HasValue || !SelectionEndSeconds.HasValue)
        {
            IsSelectionSummaryVisible = false;
            SelectedFrameRows = Array.Empty<MetricHoverRow>();
            ComputeTimelineOrigin(Array.Empty<MetricSelectionSummary>());
            return;
        }

        // A collapsed selection yields the hover rows at that second and no summaries. A real span
        // yields summaries and no frame rows.
        if (IsSelectionCollapsed())
        {
            SelectedFrameRows = GetHoverRows(SelectionStartSeconds.Value);
            ComputeTimelineOrigin(Array.Empty<MetricSelectionSummary>());
        }
        else
        {
            SelectedFrameRows = Array.Empty<MetricHoverRow>();
            ComputeTimelineOrigin(GetSelectionSummaries());
        }

        // The summary is shown in both non-empty outcomes, followed by two further notifications.
        IsSelectionSummaryVisible = true;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.ResourceString398()));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.ResourceString408()));
    }

    public void SetSelection(double? startSeconds, double? endSeconds)
    {
        // A null on either side clears the selection. Otherwise the selection is applied and
        // committed at once, skipping the in-progress stage.
        if (!startSeconds.HasValue || !endSeconds.HasValue)
        {
            ClearSelection();
            return;
        }

        IsSelectionInProgress = false;
        SetSelection2(startSeconds.Value, endSeconds.Value, true);
        CommitSelection();
    }

    public void SetVisibleTimeRange(double startSeconds, double endSeconds, bool pinEndToTimeline = false)
    {
        // When pinEndToTimeline is set, the requested end is replaced by the timeline end.
        var requestedEnd = pinEndToTimeline ? TimelineEndSeconds : endSeconds;
        var normalized = ClampTimeRange(startSeconds, requestedEnd);
        // A range that covers everything resets to Primary with 0..0 bounds. Notifications are
        // raised only if the mode or a stored bound differed.
        if (IsFullRange(normalized.Item1, normalized.Item2))
        {
            var changed = visibleRangeMode != SampleKind.Primary ||
                          Math.Abs(visibleStartSeconds) > double.Epsilon ||
                          Math.Abs(visibleEndSeconds) > double.Epsilon;
            visibleRangeMode = SampleKind.Primary;
            visibleStartSeconds = 0;
            visibleEndSeconds = 0;
            if (changed)
                RaiseAllPropertyChanged();
            return;
        }

        // Tertiary marks a window that reaches the timeline end, and Secondary marks any other
        // window. With a 300 s timeline, 100..300 gives Tertiary and 100..200 gives Secondary,
        // assuming clamping leaves those values as they are.
        var mode = pinEndToTimeline || normalized.Item2 >= TimelineEndSeconds - double.Epsilon
            ? SampleKind.Tertiary
            : SampleKind.Secondary;
        var modeChanged = visibleRangeMode != mode;
        var startChanged = Math.Abs(visibleStartSeconds - normalized.Item1) > double.Epsilon;
        var endChanged = Math.Abs(visibleEndSeconds - normalized.Item2) > double.Epsilon;
        // Nothing is raised when the mode is the same and both bounds are equal within epsilon.
        if (!modeChanged && !startChanged && !endChanged)
            return;

        visibleRangeMode = mode;
        visibleStartSeconds = normalized.Item1;
        visibleEndSeconds = normalized.Item2;
        RaiseAllPropertyChanged();
    }

    public void ClearSelection()
    {
        // The flags and rows are reset before the endpoints are cleared.
        IsSelectionInProgress = false;
        IsSelectionSummaryVisible = false;
        SelectedFrameRows = Array.Empty<MetricHoverRow>();
        SetSelection2(null, null, true);
    }

    public string SelectionText
    {
        get
        {
            if (!SelectionStartSeconds.HasValue || !SelectionEndSeconds.HasValue)
                return string.Empty;

            // The endpoints are ordered first, so a drag from 30 s back to 10 s is shown as
            // 10..30. Equal endpoints use the single-time format.
            var start = Math.Min(SelectionStartSeconds.Value, SelectionEndSeconds.Value);
            var end = Math.Max(SelectionStartSeconds.Value, SelectionEndSeconds.Value);
            return Math.Abs(start - end) <= double.Epsilon
                ? Localizer.Service.Format(149354224, FormatDuration(start))
                : Localizer.Service.Format(284399540, FormatDuration(start), FormatDuration(end));
        }
    }
    public IReadOnlyList<MetricSelectionSummary> SelectionSummaries => selectionSummaries;

    public double TimelineEndSeconds =>
        Math.Max(0, Math.Max(timelineMaximumTimeSeconds2, GetSortedTimes().LastOrDefault()));

    public double MaximumTimeSeconds => Math.Max(0.001, TimelineEndSeconds);

    public double VisibleDurationSeconds => Math.Max(0.001, VisibleEndSeconds - VisibleStartSeconds);

    internal int SelectionSummaryRefreshCount => selectionRevision;

    internal bool IsCompatibleWith(MetricChartViewModel other)
    {
        // Compares title, unit and series count ordinally, then compares each series by index. The
        // same series in a different order count as incompatible.
        if (!string.Equals(Title, other.Title, StringComparison.Ordinal) ||
            !string.Equals(Unit, other.Unit, StringComparison.Ordinal) ||
            Series.Count != other.Series.Count)
        {
            return false;
        }

        for (var index = 0; index < Series.Count; index++)
        {
            if (!string.Equals(Series[index].Name, other.Series[index].Name, StringComparison.Ordinal))
                return false;

            if (!string.Equals(Series[index].ValueSuffix, other.Series[index].ValueSuffix, StringComparison.Ordinal))
                return false;
        }

        return true;
    }

    internal void CopyStateFrom(MetricChartViewModel other)
    {
        // Indexes other.Series with this chart's indices, so other must have at least as many
        // series, as IsCompatibleWith ensures.
        MinimumY = other.MinimumY;
        MaximumY = other.MaximumY;
        timelineMaximumTimeSeconds2 = other.timelineMaximumTimeSeconds2;

        for (var index = 0; index < Series.Count; index++)
        {
            Series[index].SetPoints(other.Series[index].Points);
            Series[index].IsVisible = other.Series[index].IsVisible;
        }

        // Times are marked dirty after the points are copied and before the zoom range and
        // selection summary are refreshed.
        MarkTimesDirty();
        UpdateZoomRange();
        RefreshSelectionSummary();
    }

    internal void SetSelectionDraft(double? startSeconds, double? endSeconds, bool raiseSummary)
    {
        // raiseSummary only sets the in-progress flag. The endpoints are set without committing,
        // and any summary stays hidden.
        IsSelectionInProgress = raiseSummary;
        IsSelectionSummaryVisible = false;
        SetSelection2(startSeconds, endSeconds, true);
    }

    internal double ClampToTimeline(double seconds)
    {
        // Rounds to the nearest second (Math.Round rounds halves to even, so 2.5 becomes 2). It
        // then clamps between the floored first and last timestamps, neither below 0. With samples
        // 3.7..42.9, an input of 50.2 becomes 50 and then 42.
        var timestamps = GetSortedTimes();
        if (timestamps.Count == 0)
            return Math.Max(0, Math.Round(seconds));

        var rounded = Math.Round(seconds);
        var firstSecond = Math.Floor(timestamps[0]);
        var lastSecond = Math.Floor(timestamps[^1]);
        return Math.Clamp(rounded, Math.Max(0, firstSecond), Math.Max(0, lastSecond));
    }

    internal static double GetClosestAvailableSecond(IReadOnlyList<double> timestamps, double seconds)
    {
        // Binary search over ascending timestamps; an empty list returns the input unchanged.
        if (timestamps.Count == 0)
            return seconds;

        var start = 0;
        var end = timestamps.Count - 1;
        while (start <= end)
        {
            var middle = start + (end - start) / 2;
            var value = timestamps[middle];
            if (value < seconds)
            {
                start = middle + 1;
                continue;
            }

            if (value > seconds)
            {
                end = middle - 1;
                continue;
            }

            // An exact match is returned directly.
            return value;
        }

        // After the loop, start points past the target and end points below it. A target beyond
        // either end returns the edge value.
        if (start >= timestamps.Count)
            return timestamps[^1];

        if (end < 0)
            return timestamps[0];

        // The nearer neighbour wins, and a tie goes to the lower one. With [1, 4, 9] and 6, the
        // distances are 3 and 2, giving 4. With [4, 9] and 6.5, both distances are 2.5, giving 4.
        var upperDelta = Math.Abs(timestamps[start] - seconds);
        var lowerDelta = Math.Abs(timestamps[end] - seconds);
        return upperDelta < lowerDelta
            ? timestamps[start]
            : timestamps[end];
    }

    public static IReadOnlyList<MetricChartSectionViewModel> BuildSections(
        SessionTimeline timeline,
        DevicePlatform platform = DevicePlatform.Unknown,
        IReadOnlyList<SemanticMetricGroup>? additionalSemanticGroups = null)
    {
        var samples = timeline.Samples;
        // For timelines whose samples have only semantic GPU keys, sections are built directly
        // from the samples up to the latest relative time (0 when empty), and empty sections are
        // dropped.
        if (HasOnlySemanticGpuKeys(samples))
        {
            var maximumTimeSeconds = samples.Select(sample => sample.RelativeSeconds).DefaultIfEmpty(0).Max();
            return EnumerateChartSections(samples, maximumTimeSeconds)
                .Where(section => section.Charts.Count > 0)
                .ToArray();
        }

        // Any other platform, including the default Unknown, uses the primary builder.
        // additionalSemanticGroups reaches only these two builders.
        return platform == DevicePlatform.iOS
            ? BuildSecondaryChartSections(timeline, additionalSemanticGroups)
            : BuildPrimaryChartSections(timeline, additionalSemanticGroups);
    }
}
