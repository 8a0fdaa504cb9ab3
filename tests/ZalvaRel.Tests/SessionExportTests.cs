/*
 * Builds a SessionExportPackage with fully populated samples and two screenshots. It checks that
 * SessionExporter writes JSON and .xlsx files that read back with the same content, also under
 * de-DE and with no samples. It also checks that SessionMetricsBuilder takes FPS metrics from the
 * samples or from a GPU counter, and that TrimToRange keeps a window and rebases its times to
 * zero. Files go to a temporary directory for each instance, which Dispose removes.
 */
using System.Globalization;
using System.Text.Json;
using JsonContexts;
using SessionExport;
using ZalvaRel.Application.Sessions;
using ZalvaRel.Contracts.Messages;
using ZalvaRel.Desktop;

namespace ZalvaRel.Tests;

public class SessionExportTests : IDisposable
{
    private readonly string directory = Directory.CreateTempSubdirectory("zalvarel-export-").FullName;

    public void Dispose() => Directory.Delete(directory, recursive: true);

    /// <summary>
    /// Every field of SampleNotification is set, so a round trip that drops any of them makes the
    /// comparison fail. Only the timestamp, relative time and FPS vary, and RelativeMs is derived
    /// from the seconds, so 1.5 s gives 1500.
    /// </summary>
    private static SessionSamplePoint Point(long timestampUnixMs, double relativeSeconds, double fps) =>
        new(timestampUnixMs, relativeSeconds, new SampleNotification(
            "s1", "dev1", 42, fps, 16.5, 12.25, 40.5, "kgsl", 204800, 51200, 30720,
            CpuCorePercents: [10.5, 20], CpuCoreFreqKhz: [1800000, 2400000], GpuUsagePercent: 55.5, GpuFreqKhz: 585000,
            GpuCounters: new Dictionary<string, double> { ["gpu_busy"] = 0.75 }, GpuModel: "Adreno 740",
            CpuTemperatureCelsius: 41.5, GpuTemperatureCelsius: 39, MemoryRssKb: 300000, MemorySwapKb: 1024,
            MemoryPssBreakdownKb: new Dictionary<string, int> { ["Java Heap"] = 51200 }, MemoryUssKb: 190000,
            MemoryVirtualKb: 900000, MemoryDetailBreakdownKb: new Dictionary<string, int> { ["Code"] = 4096 },
            TimestampUnixMs: timestampUnixMs, RelativeMs: (long)(relativeSeconds * 1000), NetworkSendKbPerSecond: 3.5,
            NetworkReceiveKbPerSecond: 7.25, DiskReadBytesPerSecond: 1024, DiskWriteBytesPerSecond: 2048, CpuEnergy: 1.5,
            GpuEnergy: 2.5, NetworkEnergy: 0.5, LocationEnergy: 0.25, DisplayEnergy: 3, OverheadEnergy: 0.125, Wakeups: 12,
            ContextSwitches: 340, ThermalStatus: 1, BatteryTemperatureCelsius: 33.5, MemoryAvailableKb: 4096000,
            FrameTimesMsX10: [166, 170, 333],
            UnityCustomMetrics: [new UnityCustomMetricPoint("game", "enemies", "count", "max", 12)],
            UnityCustomLabel: "boss", UnityCustomNotes: ["wave 3"]));

    /// <summary>
    /// The capability, metadata, timestamps and the screenshots at 1.5 s and 3.5 s are fixed, so
    /// the samples are the only input that changes.
    /// </summary>
    private static SessionExportPackage Package(params SessionSamplePoint[] samples) => new(
        "zalvarel-session-v2",
        "com.example.game",
        "level 1",
        new CapabilitySnapshot
        {
            DeviceId = "dev1", AndroidVersion = "14", Abi = "arm64-v8a", GpuBackend = "kgsl", GpuModel = "Adreno 740",
            MemoryProvider = "dumpsys", FpsProvider = "gfxinfo", TimestampUnixMs = 1_700_000_000_000, Status = "ok"
        },
        new SessionTimeline(samples,
        [
            new SessionScreenshotFrame("s1", "dev1", 1_700_000_001_500, 1.5, "iVBORw0KGgo=", ScreenshotImageFormat.Png, ScreenshotKind.Timeline, 720, null),
            new SessionScreenshotFrame("s1", "dev1", 1_700_000_003_500, 3.5, "iVBORw0KGgo=", ScreenshotImageFormat.Jpeg, ScreenshotKind.Preview, 360, null),
        ]),
        new DateTimeOffset(2026, 12, 10, 18, 0, 0, 125, TimeSpan.Zero),
        new SessionExportMetadata(
            new SessionExportAppInfo("Example Game", "com.example.game", "1.2.3", [1, 2, 3], "123"),
            new SessionExportDeviceInfo("Pixel 8", "dev1", "Android 14", "8 GB", "Adreno 740", "Tensor G3"),
            new SessionExportCreatorInfo("Ada", "ada@example.com")),
        new DateTimeOffset(2026, 12, 10, 18, 5, 0, TimeSpan.Zero));

    // Everything both formats keep: not the format tag each writes for itself, nor the frame present times
    // that only the workbook holds.
    private static string Kept(SessionExportPackage package) => JsonSerializer.Serialize(package with
    {
        FormatVersion = "",
        Timeline = package.Timeline with
        {
            Samples = package.Timeline.Samples.Select(point => point with { Sample = point.Sample with { FramePresentUnixMs = null } }).ToArray()
        }
    });

    [Theory]
    [InlineData("session.json", "")]
    [InlineData("session.xlsx", "")]
    [InlineData("session.xlsx", "de-DE")]
    public void ASessionWrittenInEitherFormatReadsBackEqual(string fileName, string culture)
    {
        var package = Package(Point(1_700_000_001_000, 1, 60), Point(1_700_000_002_000, 2, 58.5));
        var path = Path.Combine(directory, fileName);
        var userCulture = CultureInfo.CurrentCulture;
        // The empty name gives the invariant culture. de-DE uses a comma as decimal separator,
        // which checks that the workbook round trip does not depend on the current culture.
        CultureInfo.CurrentCulture = new CultureInfo(culture);
        try
        {
            SessionExporter.WriteInFormat(package, path, Format(fileName));
            var loaded = SessionExporter.LoadPackage(path);

            // Both packages pass through Kept and are compared as serialized JSON, so any lost or
            // changed field shows as a text difference.
            Assert.Equal(Kept(package), Kept(loaded));
        }
        finally
        {
            // The culture is restored in finally, so a failed assertion does not leave it changed
            // for later tests.
            CultureInfo.CurrentCulture = userCulture;
        }
    }

    [Fact]
    public void MetricsComeFromTheSamplesAndFallBackToGpuCounters()
    {
        var measured = SessionMetricsBuilder.Build(Package(Point(1_700_000_001_000, 1, 60), Point(1_700_000_002_000, 2, 20)).Timeline);
        // With samples at 60 and 20 FPS the mean is 40, and one of the two reaches 25, which gives
        // 50 for fps.ge25.
        Assert.Equal((40d, 50d), (measured.GetValue("fps.avg"), measured.GetValue("fps.ge25")));

        var counted = Point(1_700_000_001_000, 1, 0);
        // With FPS at 0, the ios|frame|FramesPerSecond counter of 30 supplies fps.avg.
        counted = counted with { Sample = counted.Sample with { GpuCounters = new Dictionary<string, double> { ["ios|frame|FramesPerSecond"] = 30 } } };
        Assert.Equal(30, SessionMetricsBuilder.Build(Package(counted).Timeline).GetValue("fps.avg"));
    }

    [Fact]
    public void TrimKeepsTheRangeAndShiftsItToZero()
    {
        var package = Package(Point(1_700_000_001_000, 1, 60), Point(1_700_000_002_000, 2, 59), Point(1_700_000_004_000, 4, 58));

        // With samples at 1, 2 and 4 s and screenshots at 1.5 and 3.5 s, only the sample at 2 s
        // and the screenshot at 1.5 s remain. They shift to 0.5 s (500 ms) and 0, which is the
        // window from 1.5 s to 3 s.
        var trimmed = SessionExporter.TrimToRange(package, 3, 1.5);

        var sample = Assert.Single(trimmed.Timeline.Samples);
        Assert.Equal((0.5, 500L, 59d), (sample.RelativeSeconds, sample.Sample.RelativeMs, sample.Fps));
        var screenshot = Assert.Single(trimmed.Timeline.Screenshots);
        Assert.Equal(0, screenshot.RelativeSeconds);
    }

    [Theory]
    [InlineData("empty.json")]
    [InlineData("empty.xlsx")]
    public void ASessionWithNoSamplesExportsAndReadsBack(string fileName)
    {
        // The empty timeline replaces both the samples and the screenshots.
        var package = Package() with { Timeline = SessionTimeline.Empty };
        var path = Path.Combine(directory, fileName);

        SessionExporter.WriteInFormat(package, path, Format(fileName));
        var loaded = SessionExporter.LoadPackage(path);

        Assert.Empty(loaded.Timeline.Samples);
        Assert.Empty(loaded.Timeline.Screenshots);
        Assert.Equal(package.TargetPackage, loaded.TargetPackage);
        // With no samples, fps.avg is null rather than zero.
        Assert.Null(SessionMetricsBuilder.Build(loaded.Timeline).GetValue("fps.avg"));
    }

    // The CLI's choice: the Excel workbook (SessionExportFormat.ZalvaRel) for .xlsx, else JSON.
    private static SessionExportFormat Format(string fileName) =>
        fileName.EndsWith(".xlsx", StringComparison.Ordinal) ? SessionExportFormat.ZalvaRel : SessionExportFormat.Json;
}
