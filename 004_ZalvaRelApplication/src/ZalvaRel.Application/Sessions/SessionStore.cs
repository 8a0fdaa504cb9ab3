/*
 * Holds one profiling session's lifecycle state, capability details and a bounded in-memory
 * timeline of samples and screenshots. Each incoming sample or screenshot notification gets an
 * absolute timestamp and a relative position against a base time taken from the first arrival. It
 * is then appended and trimmed oldest-first to a cap. BeginStart, Reset and LoadExportPackage each
 * clear or replace the timeline and increment a generation counter, so record calls carrying an
 * older generation are silently ignored. CreateExportPackage snapshots the current timeline, and
 * LoadExportPackage restores one.
 */
using ZalvaRel.Contracts.Messages;
using ZalvaRel.Contracts.Sessions;

namespace ZalvaRel.Application.Sessions;

/// <summary>
/// Pairs a raw sample with its timeline position and exposes its values in display units,
/// converting where the raw unit differs.
/// </summary>
public sealed record SessionSamplePoint(
    long TimestampUnixMs,
    double RelativeSeconds,
    SampleNotification Sample)
{
    public double Fps => Sample.Fps;
    public double FrameTimeMs => Sample.FrameTimeMs;
    public double ProcessCpuPercent => Sample.CpuProcessPercent;
    public double DeviceCpuPercent => Sample.CpuTotalPercent;
    public double CpuTemperatureCelsius => Sample.CpuTemperatureCelsius;
    /// <summary>
    /// Kilobytes become megabytes by dividing by 1024, so 2048 KB reads as 2.0 MB.
    /// </summary>
    public double MemoryPssMb => Sample.MemoryPssKb / 1024.0;
    public double MemoryJavaMb => Sample.MemoryJavaKb / 1024.0;
    public double MemoryNativeMb => Sample.MemoryNativeKb / 1024.0;
    public double MemoryRssMb => Sample.MemoryRssKb / 1024.0;
    public double MemorySwapMb => Sample.MemorySwapKb / 1024.0;
    public double MemoryUssMb => Sample.MemoryUssKb / 1024.0;
    public double MemoryVirtualMb => Sample.MemoryVirtualKb / 1024.0;
    public double MemoryAvailableMb => Sample.MemoryAvailableKb / 1024.0;
    public double NetworkSendKbPerSecond => Sample.NetworkSendKbPerSecond;
    public double NetworkReceiveKbPerSecond => Sample.NetworkReceiveKbPerSecond;
    public double DiskReadBytesPerSecond => Sample.DiskReadBytesPerSecond;
    public double DiskWriteBytesPerSecond => Sample.DiskWriteBytesPerSecond;
    public long Wakeups => Sample.Wakeups;
    public long ContextSwitches => Sample.ContextSwitches;
    public int ThermalStatus => Sample.ThermalStatus;
    public double BatteryTemperatureCelsius => Sample.BatteryTemperatureCelsius;
    public double GpuUsagePercent => Sample.GpuUsagePercent;
    /// <summary>
    /// Kilohertz become megahertz by dividing by 1000, so 1,500,000 kHz reads as 1500 MHz.
    /// </summary>
    public double GpuFrequencyMhz => Sample.GpuFreqKhz / 1000.0;
    public double GpuTemperatureCelsius => Sample.GpuTemperatureCelsius;
}

public sealed record SessionScreenshotFrame(
    string SessionId,
    string DeviceId,
    long TimestampUnixMs,
    double RelativeSeconds,
    string? ImageBase64,
    ScreenshotImageFormat Format,
    ScreenshotKind Kind,
    int MaxLongEdge,
    string? Error)
{
    /// <summary>
    /// False for a null, empty or whitespace-only payload, for example a frame that only carries an
    /// Error.
    /// </summary>
    public bool HasImage => !string.IsNullOrWhiteSpace(ImageBase64);
}

public sealed class SessionStore
{
    /// <summary>
    /// Caps used by the parameterless constructor.
    /// </summary>
    private const int DefaultMaxSamples = 7200;
    private const int DefaultMaxScreenshots = 600;

    private readonly int _maxSamples;
    private readonly int _maxScreenshots;
    private readonly List<SessionSamplePoint> _samples = [];
    private readonly List<SessionScreenshotFrame> _screenshots = [];
    /// <summary>
    /// Null until the first record after a clear. Relative times are measured against these bases.
    /// </summary>
    private long? _sampleBaseTimestampUnixMs;
    private long? _screenshotBaseTimestampUnixMs;
    /// <summary>
    /// Incremented by every operation that clears or replaces the timeline, letting callers detect
    /// that their data belongs to a discarded timeline.
    /// </summary>
    private long _timelineGeneration;
    private IReadOnlyList<GpuSemanticCounter> _gpuSemanticCatalog = [];

    public SessionStore()
        : this(DefaultMaxSamples, DefaultMaxScreenshots)
    {
    }

    /// <summary>
    /// Zero or negative caps throw, so Trim always has a positive limit.
    /// </summary>
    public SessionStore(int maxSamples, int maxScreenshots = DefaultMaxScreenshots)
    {
        if (maxSamples <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxSamples));
        }

        if (maxScreenshots <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxScreenshots));
        }

        _maxSamples = maxSamples;
        _maxScreenshots = maxScreenshots;
    }

    public SessionState State { get; private set; } = SessionState.Idle;

    public CapabilitySnapshot? LastCapability { get; private set; }

    public IReadOnlyList<GpuSemanticCounter> GpuSemanticCatalog
    {
        get => _gpuSemanticCatalog;
        private set => _gpuSemanticCatalog = value;
    }

    public string? LastCapabilityText { get; private set; }

    public string? LastError { get; private set; }

    public string? TargetPackage { get; private set; }

    public string? SceneName { get; private set; }

    public SampleNotification? LastSample { get; private set; }

    public IReadOnlyList<SessionSamplePoint> Samples => _samples;

    public IReadOnlyList<SessionScreenshotFrame> Screenshots => _screenshots;

    /// <summary>
    /// Copies both lists into arrays, so later records and trims do not change a timeline already
    /// handed out.
    /// </summary>
    public SessionTimeline Timeline => new(_samples.ToArray(), _screenshots.ToArray());

    public long TimelineGeneration => _timelineGeneration;

    public void SetTargetPackage(string? targetPackage)
    {
        TargetPackage = targetPackage;
    }

    public void SetSceneName(string? sceneName)
    {
        // Trims surrounding spaces ("  Lobby " becomes "Lobby") and stores null for blank input.
        SceneName = string.IsNullOrWhiteSpace(sceneName) ? null : sceneName.Trim();
    }

    /// <summary>
    /// Unlike BeginStart, this also clears TargetPackage and returns to Idle.
    /// </summary>
    public void Reset()
    {
        State = SessionState.Idle;
        LastCapability = null;
        GpuSemanticCatalog = [];
        LastCapabilityText = null;
        LastError = null;
        TargetPackage = null;
        SceneName = null;
        LastSample = null;
        _samples.Clear();
        _screenshots.Clear();
        _sampleBaseTimestampUnixMs = null;
        _screenshotBaseTimestampUnixMs = null;
        _timelineGeneration++;
    }

    /// <summary>
    /// Passes the current generation, so this overload is never rejected as stale.
    /// </summary>
    public void RecordSample(SampleNotification sample)
    {
        RecordSample(sample, _timelineGeneration);
    }

    public void RecordSample(SampleNotification sample, long expectedTimelineGeneration)
    {
        ArgumentNullException.ThrowIfNull(sample);

        // A generation mismatch means the timeline was cleared or replaced after the caller
        // captured it. The sample is dropped without updating LastSample.
        if (expectedTimelineGeneration != _timelineGeneration)
        {
            return;
        }

        LastSample = sample;

        // A missing (non-positive) device timestamp falls back to the local UTC clock.
        var timestampUnixMs = sample.TimestampUnixMs > 0
            ? sample.TimestampUnixMs
            : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The first sample after a clear fixes the base; later samples reuse it.
        var baseTimestampUnixMs = _sampleBaseTimestampUnixMs ??= timestampUnixMs;
        // A positive RelativeMs from the sample wins; otherwise the offset from the base is used.
        // With base 1,000,000, timestamp 1,002,500 and RelativeMs 0, the result is 2.5 s.
        var relativeSeconds = sample.RelativeMs > 0
            ? sample.RelativeMs / 1000.0
            : (timestampUnixMs - baseTimestampUnixMs) / 1000.0;

        _samples.Add(new SessionSamplePoint(timestampUnixMs, relativeSeconds, sample));
        // Keeps only the newest _maxSamples entries.
        Trim(_samples, _maxSamples);
    }

    public void RecordScreenshot(ScreenshotNotification screenshot)
    {
        RecordScreenshot(screenshot, _timelineGeneration);
    }

    public void RecordScreenshot(ScreenshotNotification screenshot, long expectedTimelineGeneration)
    {
        ArgumentNullException.ThrowIfNull(screenshot);

        if (expectedTimelineGeneration != _timelineGeneration)
        {
            return;
        }

        var timestampUnixMs = screenshot.TimestampUnixMs > 0
            ? screenshot.TimestampUnixMs
            : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // When samples arrived first, screenshots share the sample base so both series line up.
        // Once set, this base stays fixed until the next clear or load.
        var baseTimestampUnixMs = _screenshotBaseTimestampUnixMs ??=
            _sampleBaseTimestampUnixMs ?? timestampUnixMs;
        var relativeSeconds = screenshot.RelativeMs > 0
            ? screenshot.RelativeMs / 1000.0
            : (timestampUnixMs - baseTimestampUnixMs) / 1000.0;

        _screenshots.Add(new SessionScreenshotFrame(
            screenshot.SessionId,
            screenshot.DeviceId,
            timestampUnixMs,
            relativeSeconds,
            screenshot.ImageBase64,
            screenshot.Format,
            screenshot.Kind,
            screenshot.MaxLongEdge,
            screenshot.Error));
        // Keeps only the newest _maxScreenshots entries.
        Trim(_screenshots, _maxScreenshots);
    }

    /// <summary>
    /// Starts a fresh session for the target: clears all prior data and bumps the generation so
    /// in-flight records from the previous session are ignored.
    /// </summary>
    public void BeginStart(string targetPackage)
    {
        TargetPackage = targetPackage;
        SceneName = null;
        State = SessionState.Starting;
        LastCapability = null;
        GpuSemanticCatalog = [];
        LastCapabilityText = null;
        LastError = null;
        LastSample = null;
        _samples.Clear();
        _screenshots.Clear();
        _sampleBaseTimestampUnixMs = null;
        _screenshotBaseTimestampUnixMs = null;
        _timelineGeneration++;
    }

    public void MarkDeploying()
    {
        State = SessionState.Deploying;
    }

    public void MarkHandshaking()
    {
        State = SessionState.Handshaking;
    }

    public void MarkSampling()
    {
        State = SessionState.Sampling;
    }

    /// <summary>
    /// Identical to MarkDegraded except for the resulting state. A null catalog is stored as empty.
    /// </summary>
    public void MarkRunning(
        CapabilitySnapshot capability,
        string rawText,
        IReadOnlyList<GpuSemanticCounter>? gpuSemanticCatalog = null)
    {
        State = SessionState.Running;
        LastCapability = capability;
        GpuSemanticCatalog = gpuSemanticCatalog ?? [];
        LastCapabilityText = rawText;
        LastError = null;
    }

    public void MarkDegraded(
        CapabilitySnapshot capability,
        string rawText,
        IReadOnlyList<GpuSemanticCounter>? gpuSemanticCatalog = null)
    {
        State = SessionState.Degraded;
        LastCapability = capability;
        GpuSemanticCatalog = gpuSemanticCatalog ?? [];
        LastCapabilityText = rawText;
        LastError = null;
    }

    /// <summary>
    /// Only the state and error change. The timeline and capability stay available for viewing or
    /// export.
    /// </summary>
    public void MarkStopped()
    {
        State = SessionState.Idle;
        LastError = null;
    }

    /// <summary>
    /// Unlike MarkFailed, the capability and its raw text are kept.
    /// </summary>
    public void MarkStopFailed(string errorText)
    {
        State = SessionState.Failed;
        LastError = errorText;
    }

    /// <summary>
    /// Clears the capability but leaves the GPU catalog and the recorded timeline in place.
    /// </summary>
    public void MarkFailed(string errorText, string? rawText = null)
    {
        State = SessionState.Failed;
        LastCapability = null;
        LastCapabilityText = rawText;
        LastError = errorText;
    }

    /// <summary>
    /// Timeline is evaluated here, so the package holds copies rather than the live lists.
    /// </summary>
    public SessionExportPackage CreateExportPackage()
    {
        return new SessionExportPackage(
            SessionExportPackage.CurrentSchemaVersion,
            TargetPackage,
            SceneName,
            LastCapability,
            Timeline,
            DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Replaces the whole session with the package contents and leaves the state Idle. The GPU
    /// catalog and raw capability text are not restored from the package.
    /// </summary>
    public void LoadExportPackage(SessionExportPackage package)
    {
        ArgumentNullException.ThrowIfNull(package);

        TargetPackage = package.TargetPackage;
        SceneName = package.SceneName;
        LastCapability = package.Capability;
        GpuSemanticCatalog = [];
        LastCapabilityText = null;
        LastError = null;
        _samples.Clear();
        _screenshots.Clear();
        // Take keeps the first entries in package order, whereas Trim keeps the last. A package
        // over the cap loses its tail here.
        _samples.AddRange(package.Timeline.Samples.Take(_maxSamples));
        _screenshots.AddRange(package.Timeline.Screenshots.Take(_maxScreenshots));
        LastSample = _samples.LastOrDefault()?.Sample;
        // Bases come from the first loaded entries, so any records accepted after loading continue
        // on the loaded clock. They are null when a list is empty.
        _sampleBaseTimestampUnixMs = _samples.FirstOrDefault()?.TimestampUnixMs;
        _screenshotBaseTimestampUnixMs = _screenshots.FirstOrDefault()?.TimestampUnixMs;
        State = SessionState.Idle;
        // Bumps the generation so records tagged for the timeline that was replaced are rejected.
        _timelineGeneration++;
    }

    /// <summary>
    /// Removes from the front, so the oldest entries go. With 7203 entries and a cap of 7200, the
    /// first 3 are removed.
    /// </summary>
    private static void Trim<T>(List<T> values, int maxCount)
    {
        if (values.Count <= maxCount)
        {
            return;
        }

        values.RemoveRange(0, values.Count - maxCount);
    }
}
