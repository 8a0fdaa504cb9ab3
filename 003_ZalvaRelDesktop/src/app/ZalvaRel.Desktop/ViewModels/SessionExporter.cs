/*
 * Saves a recorded session package as a compact JSON file or as an Excel workbook, and loads
 * either form back into a SessionExportPackage. WriteInFormat picks the writer. The JSON path
 * converts the package into SessionExportDocument, where samples and screenshots become positional
 * arrays with trailing default values dropped. The Excel path writes five sheets of string cells,
 * and ReadExcel reads back three of them, finding sheets by name and columns by header text.
 * TrimToRange and AttachChartValues return new packages before export: one crops and rebases the
 * timeline, the other swaps each sample's metrics for per-second chart values. The only shared
 * state is a pair of static serializer options that are never modified.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using App.Resources;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using JsonContexts;
using ZalvaRel.Application.Sessions;
using ZalvaRel.Contracts.Devices;
using ZalvaRel.Contracts.Messages;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.Desktop;

namespace SessionExport;

internal static partial class SessionExporter
{
    private const string PackageFormat = "zalvarel-session-v2";
    private const string ExcelPackageFormat = "zalvarel-session-xlsx-v1";
    /// <summary>
    /// Indented options. Here they are used only for reading: the fallback whole-package
    /// deserialization in LoadPackage and the metadata object in SessionExportDocument.FromJson.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true
    };
    /// <summary>
    /// Compact options. They are used for the JSON export file and for every JSON-valued cell of
    /// the Excel sample sheets, so a list or dictionary fits in one cell with no line breaks.
    /// </summary>
    private static readonly JsonSerializerOptions CompactSerializerOptions = new() { WriteIndented = false };

    /// <summary>
    /// Serializes the short-keyed SessionExportDocument instead of the package record. LoadPackage
    /// later recognises this form by its format property and sends it to
    /// SessionExportDocument.FromJson.
    /// </summary>
    public static void WriteJson(SessionExportPackage package, string filePath)
    {
        // The null check comes before the conversion because FromPackage reads the package
        // timeline at once.
        ArgumentNullException.ThrowIfNull(package, StringTable.ResourceString259());

        var document = SessionExportDocument.FromPackage(package);
        // File.WriteAllText replaces any existing file at the path.
        File.WriteAllText(filePath, JsonSerializer.Serialize(document, CompactSerializerOptions), System.Text.Encoding.UTF8);
    }

    /// <summary>
    /// Entry point for saving in a chosen format. Only the Excel writer creates the target
    /// directory; the JSON writer expects it to exist already.
    /// </summary>
    public static void WriteInFormat(SessionExportPackage package, string filePath, SessionExportFormat format)
    {
        ArgumentNullException.ThrowIfNull(package, StringTable.ResourceString259());
        switch (format)
        {
            case SessionExportFormat.Json:
                WriteJson(package, filePath);
                break;
            case SessionExportFormat.Excel:
                WriteExcel(package, filePath);
                break;
            // Any other format value, such as an integer cast to the enum, throws with the value
            // placed into a resource message rather than doing nothing.
            default:
                throw new InvalidOperationException(string.Format(
                    CultureInfo.CurrentCulture,
                    ClientInvariantResourceRuntime.Get(1547120548),
                    format));
        }
    }

    /// <summary>
    /// Crops the timeline to a time window and rebases it so the window start becomes zero. Samples
    /// and screenshots are filtered separately with the same inclusive bounds.
    /// </summary>
    public static SessionExportPackage TrimToRange(SessionExportPackage package, double startSeconds, double endSeconds)
    {
        ArgumentNullException.ThrowIfNull(package, StringTable.ResourceString259());

        // The bounds may arrive in either order. For (10, 4) the window becomes 4..10, and both
        // ends are included.
        var minSeconds = Math.Min(startSeconds, endSeconds);
        var maxSeconds = Math.Max(startSeconds, endSeconds);
        // Filtering happens before shifting. In a 4..10 window, a sample at 6.25 s becomes 2.25 s
        // with RelativeMs 2250, while a sample at 3.9 s is dropped.
        var samples = package.Timeline.Samples
            .Where(sample => sample.RelativeSeconds >= minSeconds && sample.RelativeSeconds <= maxSeconds)
            .Select(sample => ShiftSample(sample, minSeconds))
            .ToArray();
        // Screenshots use the same window, but only their RelativeSeconds is shifted. They carry
        // no millisecond field to keep in step.
        var screenshots = package.Timeline.Screenshots
            .Where(frame => frame.RelativeSeconds >= minSeconds && frame.RelativeSeconds <= maxSeconds)
            .Select(frame => ShiftScreenshot(frame, minSeconds))
            .ToArray();

        // The with-expression keeps capability, metadata, scene and target package unchanged and
        // replaces only the timeline and the export time.
        return package with
        {
            Timeline = new SessionTimeline(samples, screenshots),
            ExportedAt = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Produces a copy of the package in which every sample keeps its identity and frame data, but
    /// its metrics are replaced by the values of the selected charts for that sample's second.
    /// WriteExcel then sees counter-only samples and switches to the compact sample layout.
    /// </summary>
    public static SessionExportPackage AttachChartValues(
        SessionExportPackage package,
        IReadOnlySet<string> selectedChartKeys,
        DevicePlatform platform)
    {
        ArgumentNullException.ThrowIfNull(package, StringTable.ResourceString259());
        ArgumentNullException.ThrowIfNull(selectedChartKeys, StringTable.ResourceString594());

        // With no charts selected, the same package instance is returned and ExportedAt is left as
        // it was.
        if (selectedChartKeys.Count == 0)
        {
            return package;
        }

        // The charts are built once over the whole timeline, and each sample then looks up its
        // second in the resulting map.
        var chartValuesByRelativeSeconds = BuildSelectedScaleChartValueLookup(package.Timeline, selectedChartKeys, platform);
        // The session start is estimated once for all samples, so every frame second below is
        // measured from the same origin.
        var frameSessionStartUnixMs = FindFrameSessionStartUnixMs(package.Timeline.Samples);
        var samples = package.Timeline.Samples
            .Select(point =>
            {
                // The sample's own second is floored and clamped. A sample at 4.8 s goes to bucket
                // 4, and one at -0.3 s goes to bucket 0.
                var secondBucket = Math.Max(0d, Math.Floor(point.RelativeSeconds));
                // The second is taken from the device's frame present time when that is available,
                // otherwise from the sample's relative time.
                var frameSecond = ResolveFrameSecond(point, frameSessionStartUnixMs);
                var values = ResolveChartValues(chartValuesByRelativeSeconds, secondBucket, frameSecond);
                // Only the inner SampleNotification changes; TimestampUnixMs and RelativeSeconds
                // on the point stay as they were.
                return point with { Sample = ApplyChartValuesToSample(point.Sample, values) };
            })
            .ToArray();

        return package with
        {
            Timeline = new SessionTimeline(samples, package.Timeline.Screenshots),
            ExportedAt = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Finds the session second a sample's frames belong to. It uses the first positive present
    /// timestamp and measures it against the estimated session start. With a start of 1,000,000 ms
    /// and a first present of 1,003,450 ms, the result is floor(3.45) = 3.
    /// </summary>
    private static double ResolveFrameSecond(SessionSamplePoint point, long? frameSessionStartUnixMs)
    {
        var presentUnixMs = point.Sample.FramePresentUnixMs;
        if (frameSessionStartUnixMs.HasValue && presentUnixMs is not null)
        {
            foreach (var presentMs in presentUnixMs)
            {
                // Zero or negative entries mean no present time was recorded for that frame, so
                // the loop moves on to the next entry.
                if (presentMs <= 0)
                {
                    continue;
                }

                // The loop returns on the first usable entry, so later frames in the same sample
                // do not affect the chosen second. A present time before the start is clamped to
                // second 0.
                return Math.Max(0d, Math.Floor((presentMs - frameSessionStartUnixMs.Value) / 1000d));
            }
        }

        // Without a session start or any positive present time, this falls back to the same
        // floored relative second as secondBucket.
        return Math.Max(0d, Math.Floor(point.RelativeSeconds));
    }

    /// <summary>
    /// Combines the chart values found at a sample's frame second and at its own relative second.
    /// Either lookup may miss, and the result is null when both do.
    /// </summary>
    private static IReadOnlyDictionary<string, double>? ResolveChartValues(
        IReadOnlyDictionary<double, IReadOnlyDictionary<string, double>> lookup,
        double secondBucket,
        double frameSecond)
    {
        lookup.TryGetValue(frameSecond, out var frameValues);
        lookup.TryGetValue(secondBucket, out var sampleValues);

        // Only the relative-second entry, or nothing, is available.
        if (frameValues is null)
        {
            return sampleValues;
        }

        // When both seconds are the same bucket, the two lookups return the same dictionary, so
        // there is nothing to merge.
        if (sampleValues is null || secondBucket == frameSecond)
        {
            return frameValues;
        }

        // A new dictionary is built so the shared lookup entries stay unchanged. Relative-second
        // values overwrite frame-second values on the same key: with frame {A:1, B:2} and sample
        // {B:5}, the result is {A:1, B:5}.
        var merged = new Dictionary<string, double>(frameValues, StringComparer.Ordinal);
        foreach (var entry in sampleValues)
        {
            merged[entry.Key] = entry.Value;
        }

        return merged;
    }

    /// <summary>
    /// Estimates the device clock time at which the session's relative time was zero. For each
    /// sample, the newest present timestamp minus the sample's relative milliseconds gives a
    /// candidate. The largest candidate across samples wins. Returns null when no sample has a
    /// positive present timestamp.
    /// </summary>
    private static long? FindFrameSessionStartUnixMs(IReadOnlyList<SessionSamplePoint> samples)
    {
        long? sessionStartUnixMs = null;
        foreach (var sample in samples)
        {
            var presentUnixMs = sample.Sample.FramePresentUnixMs;
            if (presentUnixMs is null)
            {
                continue;
            }

            // Starting at 0 means a list holding only zeros or negatives produces no candidate.
            long lastPresentUnixMs = 0L;
            foreach (var ms in presentUnixMs)
            {
                if (ms > lastPresentUnixMs)
                {
                    lastPresentUnixMs = ms;
                }
            }

            if (lastPresentUnixMs > 0)
            {
                // A sample at 2.5 s whose latest present is 1,002,600 ms gives a candidate of
                // 1,002,600 - 2,500 = 1,000,100.
                var candidate = lastPresentUnixMs - (long)Math.Round(sample.RelativeSeconds * 1000d);
                // Keeping the maximum means the sample whose frames lag least behind its own
                // timestamp sets the origin.
                if (!sessionStartUnixMs.HasValue || candidate > sessionStartUnixMs.Value)
                {
                    sessionStartUnixMs = candidate;
                }
            }
        }

        return sessionStartUnixMs;
    }

    /// <summary>
    /// Builds a map from chart point time to the values of the selected charts at that time. Each
    /// value is keyed by a FormatChartTitle column key, the same string later stored in GpuCounters
    /// and used as a sheet column.
    /// </summary>
    private static IReadOnlyDictionary<double, IReadOnlyDictionary<string, double>> BuildSelectedScaleChartValueLookup(
        SessionTimeline timeline,
        IReadOnlySet<string> selectedChartKeys,
        DevicePlatform platform)
    {
        var values = new Dictionary<double, Dictionary<string, double>>();
        // The sections come from the same MetricChartViewModel builder that produces the on-screen
        // charts, so exported values follow the chart data, not the raw sample fields.
        foreach (var section in MetricChartViewModel.BuildSections(timeline, platform, null))
        {
            foreach (var chart in section.Charts)
            {
                // The selection is matched against HandshakeViewModel.FormatChartKey, so callers
                // must build selectedChartKeys with that same formatter.
                var chartKey = HandshakeViewModel.FormatChartKey(section.Title, chart.Title);
                if (!selectedChartKeys.Contains(chartKey))
                {
                    continue;
                }

                foreach (var series in chart.Series)
                {
                    // Each series becomes its own column, keyed by section, chart and series name.
                    var columnKey = FormatChartTitle(section.Title, chart.Title, series.Name);
                    foreach (var point in series.Points)
                    {
                        // Points are keyed by their exact TimeSeconds double. AttachChartValues
                        // looks up floored whole seconds, so only points whose time equals such a
                        // whole number are ever found.
                        if (!values.TryGetValue(point.TimeSeconds, out var pointValues))
                        {
                            pointValues = new Dictionary<string, double>(StringComparer.Ordinal);
                            values[point.TimeSeconds] = pointValues;
                        }
                        // If two series produce the same column key at the same time, the later
                        // one overwrites the earlier one.
                        pointValues[columnKey] = point.Value;
                    }
                }
            }
        }

        // The inner dictionaries are exposed read-only, and the outer dictionary is rebuilt with
        // the same keys.
        return values.ToDictionary(
            entry => entry.Key,
            entry => (IReadOnlyDictionary<string, double>)entry.Value);
    }

    /// <summary>
    /// Builds the column key from a resource pattern in the current culture. It is internal so
    /// other code can build matching keys, and the three parts are what SplitChartColumnKey expects
    /// to find again.
    /// </summary>
    internal static string FormatChartTitle(string sectionTitle, string chartTitle, string seriesName) =>
        string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1379358830), sectionTitle, chartTitle, seriesName);

    /// <summary>
    /// Clears every measured metric to zero or null and puts the chart values in GpuCounters as a
    /// fresh ordinal dictionary. Session and device ids, backend, model, timestamps, frame times
    /// and present times come through the with-expression unchanged. A null or empty chartValues
    /// gives an empty counter dictionary, not null.
    /// </summary>
    private static SampleNotification ApplyChartValuesToSample(
        SampleNotification sample,
        IReadOnlyDictionary<string, double>? chartValues) =>
        sample with
        {
            Fps = 0d,
            FrameTimeMs = 0d,
            CpuProcessPercent = 0d,
            CpuTotalPercent = 0d,
            MemoryPssKb = 0,
            MemoryJavaKb = 0,
            MemoryNativeKb = 0,
            CpuCorePercents = null,
            CpuCoreFreqKhz = null,
            GpuUsagePercent = 0d,
            GpuFreqKhz = 0L,
            GpuCounters = chartValues is { Count: > 0 }
                ? new Dictionary<string, double>(chartValues, StringComparer.Ordinal)
                : new Dictionary<string, double>(StringComparer.Ordinal),
            GpuSemanticCounters = null,
            CpuCoreGovernors = null,
            CpuTemperatureCelsius = 0d,
            GpuTemperatureCelsius = 0d,
            MemoryRssKb = 0,
            MemorySwapKb = 0,
            MemoryPssBreakdownKb = null,
            MemoryUssKb = 0,
            MemoryVirtualKb = 0,
            MemoryDetailBreakdownKb = null,
            NetworkSendKbPerSecond = 0d,
            NetworkReceiveKbPerSecond = 0d,
            DiskReadBytesPerSecond = 0d,
            DiskWriteBytesPerSecond = 0d,
            CpuEnergy = 0d,
            GpuEnergy = 0d,
            NetworkEnergy = 0d,
            LocationEnergy = 0d,
            DisplayEnergy = 0d,
            OverheadEnergy = 0d,
            Wakeups = 0L,
            ContextSwitches = 0L,
            ThermalStatus = 0,
            BatteryTemperatureCelsius = 0d,
            MemoryAvailableKb = 0,
            UnityCustomMetrics = null,
            UnityCustomLabel = null,
            UnityCustomNotes = null
        };

    /// <summary>
    /// Moves one sample earlier by the offset, clamped at zero. The record-level RelativeSeconds
    /// and the inner RelativeMs are updated together, so the JSON, Excel and chart paths all see
    /// the same shifted time.
    /// </summary>
    private static SessionSamplePoint ShiftSample(SessionSamplePoint sample, double offsetSeconds)
    {
        var relativeSeconds = Math.Max(0d, sample.RelativeSeconds - offsetSeconds);
        var shiftedSample = sample.Sample with
        {
            RelativeMs = (long)Math.Round(relativeSeconds * 1000d)
        };

        return sample with
        {
            RelativeSeconds = relativeSeconds,
            Sample = shiftedSample
        };
    }

    /// <summary>
    /// Shifts a screenshot by the same rule as ShiftSample, clamping at zero.
    /// </summary>
    private static SessionScreenshotFrame ShiftScreenshot(SessionScreenshotFrame frame, double offsetSeconds) =>
        frame with { RelativeSeconds = Math.Max(0d, frame.RelativeSeconds - offsetSeconds) };

    /// <summary>
    /// Loads a package in any form this class writes. An Excel extension goes to ReadExcel. JSON
    /// carrying the format property goes to the compact document reader, and any other JSON is
    /// deserialized straight into the package record.
    /// </summary>
    public static SessionExportPackage LoadPackage(string filePath)
    {
        // The extension comparison ignores case, so the check does not depend on the letter case
        // of the file name.
        if (string.Equals(Path.GetExtension(filePath), ClientInvariantResourceRuntime.Get(1543932616), StringComparison.OrdinalIgnoreCase))
        {
            return ReadExcel(filePath);
        }

        var payload = File.ReadAllText(filePath, System.Text.Encoding.UTF8);
        // The parsed document is only used to inspect the root; it is disposed when the method
        // returns.
        using var document = JsonDocument.Parse(payload);
        var root = document.RootElement;
        if (root.TryGetProperty(ClientInvariantResourceRuntime.Get(1570115721), out _))
        {
            return SessionExportDocument.FromJson(root);
        }

        // A JSON literal null deserializes to null, and that case becomes an
        // InvalidOperationException here rather than a null return.
        return JsonSerializer.Deserialize<SessionExportPackage>(payload, SerializerOptions)
            ?? throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1662304485));
    }

    /// <summary>
    /// Writes the summary, metrics, samples, frame timeline and screenshot sheets in that tab
    /// order. ReadExcel reads back only the summary, sample and screenshot sheets, looking them up
    /// by the same resource names.
    /// </summary>
    private static void WriteExcel(SessionExportPackage package, string filePath)
    {
        // GetDirectoryName returns null for a root path, and the resource fallback stands in for
        // it in that case.
        Directory.CreateDirectory(Path.GetDirectoryName(filePath) ?? ClientInvariantResourceRuntime.Get(1397186897));

        // The using declaration disposes the spreadsheet at method end, which is when the package
        // contents are written out.
        using var spreadsheet = SpreadsheetDocument.Create(filePath, SpreadsheetDocumentType.Workbook);
        var workbookPart = spreadsheet.AddWorkbookPart();
        workbookPart.Workbook = new Workbook();

        // The counter columns are computed once, so the header and every sample row share one
        // column list and one order.
        var exportedGpuCounterKeys = CollectGpuCounterKeys(package.Timeline.Samples);
        // Aggregate metrics are computed from the timeline for the metrics sheet only.
        var metrics = SessionMetricsBuilder.Build(package.Timeline);
        var sheets = workbookPart.Workbook.AppendChild(new Sheets());
        // The summary sheet holds two-cell key/value rows. ReadExcel turns them into a dictionary
        // by their first cell, so these key strings are the lookup keys on load. Missing values
        // are written as empty strings.
        AppendSheet(workbookPart, sheets, ClientInvariantResourceRuntime.Get(1434938787), new IReadOnlyList<string>[]
        {
            SummaryRow(ClientInvariantResourceRuntime.Get(1643088842), package.ExportedAt.ToString(ClientInvariantResourceRuntime.Get(1336960114))),
            SummaryRow(ClientInvariantResourceRuntime.Get(1552873814), package.UploadedAt?.ToString(ClientInvariantResourceRuntime.Get(1336960114)) ?? string.Empty),
            SummaryRow(ClientInvariantResourceRuntime.Get(1452851339), package.TargetPackage ?? string.Empty),
            SummaryRow(ClientInvariantResourceRuntime.Get(1399898157), package.SceneName ?? string.Empty),
            SummaryRow(ClientInvariantResourceRuntime.Get(1439674655), package.Metadata?.App?.DisplayName ?? string.Empty),
            SummaryRow(ClientInvariantResourceRuntime.Get(1324513451), package.Metadata?.App?.Version ?? string.Empty),
            SummaryRow(ClientInvariantResourceRuntime.Get(1362274306), package.Metadata?.App?.VersionCode ?? string.Empty),
            SummaryRow(ClientInvariantResourceRuntime.Get(1475065714), package.Metadata?.App?.IconPngBytes is { Length: > 0 } iconBytes ? Convert.ToBase64String(iconBytes) : string.Empty),
            SummaryRow(ClientInvariantResourceRuntime.Get(1603632466), package.Metadata?.Creator?.DisplayName ?? string.Empty),
            SummaryRow(ClientInvariantResourceRuntime.Get(1532399373), package.Metadata?.Creator?.Identifier ?? string.Empty),
            SummaryRow(ClientInvariantResourceRuntime.Get(1481995857), package.Capability?.DeviceId ?? string.Empty),
            SummaryRow(ClientInvariantResourceRuntime.Get(1665551817), package.Capability?.AndroidVersion ?? string.Empty),
            SummaryRow(ClientInvariantResourceRuntime.Get(1582174099), package.Metadata?.Device?.SystemVersion ?? string.Empty),
            SummaryRow(ClientInvariantResourceRuntime.Get(1393482662), package.Metadata?.Device?.DeviceName ?? string.Empty),
            SummaryRow(ClientInvariantResourceRuntime.Get(1364172091), package.Metadata?.Device?.MemorySize ?? string.Empty),
            SummaryRow(ClientInvariantResourceRuntime.Get(1330917476), package.Capability?.Abi ?? string.Empty),
            SummaryRow(ClientInvariantResourceRuntime.Get(1454247562), package.Capability?.GpuBackend ?? string.Empty),
            SummaryRow(ClientInvariantResourceRuntime.Get(1318282791), package.Capability?.GpuModel ?? string.Empty),
            SummaryRow(ClientInvariantResourceRuntime.Get(1469233331), package.Metadata?.Device?.GpuModel ?? string.Empty),
            SummaryRow(ClientInvariantResourceRuntime.Get(1430752676), package.Metadata?.Device?.CpuModel ?? string.Empty),
            SummaryRow(ClientInvariantResourceRuntime.Get(1501763723), package.Capability?.MemoryProvider ?? string.Empty),
            SummaryRow(ClientInvariantResourceRuntime.Get(1331913978), package.Capability?.FpsProvider ?? string.Empty),
            SummaryRow(ClientInvariantResourceRuntime.Get(1523603839), package.Capability?.TimestampUnixMs.ToString() ?? string.Empty),
            SummaryRow(ClientInvariantResourceRuntime.Get(1491297861), package.Capability?.Status ?? string.Empty),
            SummaryRow(ClientInvariantResourceRuntime.Get(1347477409), package.Timeline.Samples.Count.ToString()),
            SummaryRow(ClientInvariantResourceRuntime.Get(1397638349), package.Timeline.Screenshots.Count.ToString())
        });
        // The metrics sheet is export-only; ReadExcel does not read it.
        AppendSheet(workbookPart, sheets, ClientInvariantResourceRuntime.Get(1356775016), MetricRows(metrics));

        // Compact layout is used only when every counter key passes IsMetricKey, which is the case
        // for samples produced by AttachChartValues.
        var useCompactLayout = HasOnlyChartValueCounters(package.Timeline.Samples);
        var samplesHeaderRow = useCompactLayout ? CompactSampleHeaders(exportedGpuCounterKeys) : SampleHeaders(exportedGpuCounterKeys);
        // One device clock offset is applied to every row, so device times across the sheet stay
        // consistent.
        var deviceTimeOffsetMs = ResolveDeviceTimeOffsetMs(package.Timeline.Samples);
        var sampleRows = new List<IReadOnlyList<string>> { samplesHeaderRow };
        // The header is the first row because ReadSamples takes row 0 as the header list and finds
        // each value by header text.
        sampleRows.AddRange(useCompactLayout
            ? package.Timeline.Samples.Select(sample => CompactSampleRow(sample, exportedGpuCounterKeys, deviceTimeOffsetMs))
            : package.Timeline.Samples.Select(sample => SampleRow(sample, exportedGpuCounterKeys, deviceTimeOffsetMs)));
        // This sheet name must match the one ReadExcel requests; otherwise ReadSheetRows throws.
        AppendSheet(workbookPart, sheets, ClientInvariantResourceRuntime.Get(1525238396), sampleRows);
        // The per-frame sheet is export-only and is not read back.
        AppendSheet(workbookPart, sheets, ClientInvariantResourceRuntime.Get(1310803273), FrameTimelineRows(package.Timeline.Samples));
        {
            // The screenshot header uses the same key strings that ReadScreenshots looks up.
            var rows = new List<IReadOnlyList<string>>
            {
                new[] { ClientInvariantResourceRuntime.Get(1454520558), ClientInvariantResourceRuntime.Get(1412154157), ClientInvariantResourceRuntime.Get(1569496085), ClientInvariantResourceRuntime.Get(1481995857), ClientInvariantResourceRuntime.Get(1318744172), ClientInvariantResourceRuntime.Get(1491716087), ClientInvariantResourceRuntime.Get(1326071042), ClientInvariantResourceRuntime.Get(1492954355), ClientInvariantResourceRuntime.Get(1692788166), ClientInvariantResourceRuntime.Get(1663208212) }
            };
            // One row per screenshot, in timeline order.
            rows.AddRange(package.Timeline.Screenshots.Select(ScreenshotRow));
            AppendSheet(workbookPart, sheets, ClientInvariantResourceRuntime.Get(1457765585), rows);
        }
        // The workbook part is saved explicitly before the spreadsheet is disposed.
        workbookPart.Workbook.Save();
    }

    /// <summary>
    /// Estimates the gap between the device clock and the host timestamp as the median of (newest
    /// present time minus host timestamp) across samples. The median resists single outliers:
    /// offsets [-5, 12, 30, 40] sort to index 2 and give 30. Returns null when no sample qualifies.
    /// </summary>
    private static long? ResolveDeviceTimeOffsetMs(IReadOnlyList<SessionSamplePoint> samples)
    {
        var offsets = new List<long>();
        foreach (var sample in samples)
        {
            var presentUnixMs = sample.Sample.FramePresentUnixMs;
            // A sample needs both present times and a positive host timestamp to yield an offset.
            if (presentUnixMs is null || sample.TimestampUnixMs <= 0)
            {
                continue;
            }

            long lastPresentUnixMs = 0L;
            foreach (var ms in presentUnixMs)
            {
                if (ms > lastPresentUnixMs)
                {
                    lastPresentUnixMs = ms;
                }
            }

            // A list of only zero or negative present times adds no offset.
            if (lastPresentUnixMs > 0)
            {
                offsets.Add(lastPresentUnixMs - sample.TimestampUnixMs);
            }
        }

        if (offsets.Count == 0)
        {
            return null;
        }

        offsets.Sort();
        // For an even count this picks the upper of the two middle values rather than averaging
        // them.
        return offsets[offsets.Count / 2];
    }

    /// <summary>
    /// Converts a host timestamp to device time by adding the offset. It gives an empty cell when
    /// the timestamp is not positive or no offset could be estimated.
    /// </summary>
    private static string FormatDeviceTime(long hostTimestampUnixMs, long? deviceTimeOffsetMs)
    {
        if (hostTimestampUnixMs <= 0 || deviceTimeOffsetMs is null)
        {
            return string.Empty;
        }

        return (hostTimestampUnixMs + deviceTimeOffsetMs.Value).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Builds one full-layout sample row whose values line up by position with SampleHeaders. For
    /// samples where IsMaliGpuSample is true, some metrics are blanked when they cannot be read and
    /// MetricStateResolver reports a state for them; all other samples print their values as
    /// stored.
    /// </summary>
    private static IReadOnlyList<string> SampleRow(SessionSamplePoint sample, IReadOnlyList<string> gpuCounterKeys, long? deviceTimeOffsetMs)
    {
        var point = sample.Sample;
        // A sample with no counters is treated as having an empty dictionary, so every counter
        // column gets an empty cell.
        var gpuCounters = point.GpuCounters ?? new Dictionary<string, double>(StringComparer.Ordinal);
        var isMaliGpu = IsMaliGpuSample(point);
        // Because && binds tighter than ||, FPS is shown when the sample is not an
        // IsMaliGpuSample, when FPS or frame time can be read, or when neither of the two state
        // keys has a non-default state.
        var fpsShown = !isMaliGpu || SampleMetricReader.TryGetFps(point, out _) || SampleMetricReader.TryGetFrameTimeMs(point, out _) || !HasMetricState(point, ClientInvariantResourceRuntime.Get(1317578963)) && !HasMetricState(point, ClientInvariantResourceRuntime.Get(1380049119));
        // Each remaining flag follows one pattern: shown unless this is an IsMaliGpuSample whose
        // reader fails while its state key has a non-default state.
        var cpuTemperatureShown = !isMaliGpu || SampleMetricReader.TryGetCpuTemperature(point, out _) || !HasMetricState(point, ClientInvariantResourceRuntime.Get(1410023398));
        var gpuTemperatureShown = !isMaliGpu || SampleMetricReader.TryGetGpuTemperature(point, out _) || !HasMetricState(point, ClientInvariantResourceRuntime.Get(1334996606));
        var batteryTemperatureShown = !isMaliGpu || SampleMetricReader.TryGetBatteryTemperature(point, out _) || !HasMetricState(point, ClientInvariantResourceRuntime.Get(1566906471));
        var thermalStatusShown = !isMaliGpu || SampleMetricReader.TryGetThermalStatus(point, out _) || !HasMetricState(point, ClientInvariantResourceRuntime.Get(1451300796));
        var memoryNativeShown = !isMaliGpu || SampleMetricReader.TryGetMemoryNativeKb(point, out _) || !HasMetricState(point, ClientInvariantResourceRuntime.Get(1619968830));
        var memoryVirtualShown = !isMaliGpu || SampleMetricReader.TryGetMemoryVirtualKb(point, out _) || !HasMetricState(point, ClientInvariantResourceRuntime.Get(1342441348));
        var wakeupsShown = !isMaliGpu || SampleMetricReader.TryGetWakeups(point, out _) || !HasMetricState(point, ClientInvariantResourceRuntime.Get(1323672238));
        var contextSwitchesShown = !isMaliGpu || SampleMetricReader.TryGetContextSwitches(point, out _) || !HasMetricState(point, ClientInvariantResourceRuntime.Get(1663307312));
        // The third column repeats the host timestamp under a different header, and the fourth
        // holds it converted to device time. Lists and dictionaries are written as compact JSON,
        // with null written as an empty collection.
        var values = new List<string>
        {
            sample.TimestampUnixMs.ToString(),
            sample.RelativeSeconds.ToString(ClientInvariantResourceRuntime.Get(1416765596), CultureInfo.InvariantCulture),
            sample.TimestampUnixMs.ToString(),
            FormatDeviceTime(sample.TimestampUnixMs, deviceTimeOffsetMs),
            point.SessionId,
            point.DeviceId,
            point.AppPid.ToString(),
            FormatDouble(point.Fps, suppressZero: !fpsShown),
            FormatDouble(point.FrameTimeMs, suppressZero: !fpsShown),
            point.CpuProcessPercent.ToString(ClientInvariantResourceRuntime.Get(1416765596), CultureInfo.InvariantCulture),
            point.CpuTotalPercent.ToString(ClientInvariantResourceRuntime.Get(1416765596), CultureInfo.InvariantCulture),
            point.GpuUsagePercent.ToString(ClientInvariantResourceRuntime.Get(1416765596), CultureInfo.InvariantCulture),
            point.GpuFreqKhz.ToString(),
            point.MemoryPssKb.ToString(),
            point.MemoryJavaKb.ToString(),
            FormatInt(point.MemoryNativeKb, allowZero: isMaliGpu && memoryNativeShown, suppressZero: isMaliGpu && !memoryNativeShown),
            point.MemoryRssKb.ToString(),
            point.MemorySwapKb.ToString(),
            point.MemoryUssKb.ToString(),
            FormatInt(point.MemoryVirtualKb, allowZero: isMaliGpu && memoryVirtualShown, suppressZero: isMaliGpu && !memoryVirtualShown),
            FormatDouble(point.CpuTemperatureCelsius, suppressZero: !cpuTemperatureShown),
            FormatDouble(point.GpuTemperatureCelsius, suppressZero: !gpuTemperatureShown),
            point.GpuBackend,
            point.GpuModel ?? string.Empty,
            JsonSerializer.Serialize(point.CpuCorePercents ?? [], CompactSerializerOptions),
            JsonSerializer.Serialize(point.CpuCoreFreqKhz ?? [], CompactSerializerOptions),
            JsonSerializer.Serialize(point.MemoryPssBreakdownKb ?? new Dictionary<string, int>(), CompactSerializerOptions),
            JsonSerializer.Serialize(point.MemoryDetailBreakdownKb ?? new Dictionary<string, int>(), CompactSerializerOptions),
            JsonSerializer.Serialize(point.UnityCustomMetrics ?? [], CompactSerializerOptions),
            point.UnityCustomLabel ?? string.Empty,
            JsonSerializer.Serialize(point.UnityCustomNotes ?? [], CompactSerializerOptions),
            point.NetworkSendKbPerSecond.ToString(ClientInvariantResourceRuntime.Get(1416765596), CultureInfo.InvariantCulture),
            point.NetworkReceiveKbPerSecond.ToString(ClientInvariantResourceRuntime.Get(1416765596), CultureInfo.InvariantCulture),
            point.DiskReadBytesPerSecond.ToString(ClientInvariantResourceRuntime.Get(1416765596), CultureInfo.InvariantCulture),
            point.DiskWriteBytesPerSecond.ToString(ClientInvariantResourceRuntime.Get(1416765596), CultureInfo.InvariantCulture),
            point.CpuEnergy.ToString(ClientInvariantResourceRuntime.Get(1416765596), CultureInfo.InvariantCulture),
            point.GpuEnergy.ToString(ClientInvariantResourceRuntime.Get(1416765596), CultureInfo.InvariantCulture),
            point.NetworkEnergy.ToString(ClientInvariantResourceRuntime.Get(1416765596), CultureInfo.InvariantCulture),
            point.LocationEnergy.ToString(ClientInvariantResourceRuntime.Get(1416765596), CultureInfo.InvariantCulture),
            point.DisplayEnergy.ToString(ClientInvariantResourceRuntime.Get(1416765596), CultureInfo.InvariantCulture),
            point.OverheadEnergy.ToString(ClientInvariantResourceRuntime.Get(1416765596), CultureInfo.InvariantCulture),
            wakeupsShown ? point.Wakeups.ToString() : string.Empty,
            contextSwitchesShown ? point.ContextSwitches.ToString() : string.Empty,
            FormatInt(point.ThermalStatus, suppressZero: !thermalStatusShown),
            FormatDouble(point.BatteryTemperatureCelsius, suppressZero: !batteryTemperatureShown),
            FormatLong(point.MemoryAvailableKb, allowZero: isMaliGpu),
            JsonSerializer.Serialize(point.FrameTimesMsX10 ?? [], CompactSerializerOptions),
            JsonSerializer.Serialize(point.FramePresentUnixMs ?? [], CompactSerializerOptions)
        };
        // Counter cells follow gpuCounterKeys order. A key missing from this sample gives an empty
        // cell instead of zero, so ReadGpuCounters skips it on load.
        values.AddRange(gpuCounterKeys.Select(key => gpuCounters.TryGetValue(key, out var value)
            ? value.ToString(ClientInvariantResourceRuntime.Get(1377446346), CultureInfo.InvariantCulture)
            : string.Empty));
        return values;
    }

    /// <summary>
    /// Header row for the full layout. Its order must match the values SampleRow emits. ReadSamples
    /// locates columns by these strings, so changing a header text changes which column loads into
    /// a field.
    /// </summary>
    private static IReadOnlyList<string> SampleHeaders(IReadOnlyList<string> gpuCounterKeys)
    {
        var columns = new List<string>
        {
            ClientInvariantResourceRuntime.Get(1454520558),
            ClientInvariantResourceRuntime.Get(1412154157),
            ClientInvariantResourceRuntime.Get(1372230852),
            ClientInvariantResourceRuntime.Get(1402429899),
            ClientInvariantResourceRuntime.Get(1569496085),
            ClientInvariantResourceRuntime.Get(1481995857),
            ClientInvariantResourceRuntime.Get(1568267041),
            ClientInvariantResourceRuntime.Get(1478601521),
            ClientInvariantResourceRuntime.Get(1415096043),
            ClientInvariantResourceRuntime.Get(1660803213),
            ClientInvariantResourceRuntime.Get(1332661996),
            ClientInvariantResourceRuntime.Get(1692707236),
            ClientInvariantResourceRuntime.Get(1631782236),
            ClientInvariantResourceRuntime.Get(1450593411),
            ClientInvariantResourceRuntime.Get(1579335012),
            ClientInvariantResourceRuntime.Get(1327434556),
            ClientInvariantResourceRuntime.Get(1679264399),
            ClientInvariantResourceRuntime.Get(1540962209),
            ClientInvariantResourceRuntime.Get(1669337137),
            ClientInvariantResourceRuntime.Get(1351388219),
            ClientInvariantResourceRuntime.Get(1444269179),
            ClientInvariantResourceRuntime.Get(1447189316),
            ClientInvariantResourceRuntime.Get(1454247562),
            ClientInvariantResourceRuntime.Get(1318282791),
            ClientInvariantResourceRuntime.Get(1526548441),
            ClientInvariantResourceRuntime.Get(1609250722),
            ClientInvariantResourceRuntime.Get(1439679528),
            ClientInvariantResourceRuntime.Get(1386958785),
            ClientInvariantResourceRuntime.Get(1696434672),
            ClientInvariantResourceRuntime.Get(1509329322),
            ClientInvariantResourceRuntime.Get(1400082730),
            ClientInvariantResourceRuntime.Get(1487012218),
            ClientInvariantResourceRuntime.Get(1697045796),
            ClientInvariantResourceRuntime.Get(1630284734),
            ClientInvariantResourceRuntime.Get(1694981646),
            ClientInvariantResourceRuntime.Get(1460440501),
            ClientInvariantResourceRuntime.Get(1507968769),
            ClientInvariantResourceRuntime.Get(1605793012),
            ClientInvariantResourceRuntime.Get(1329746938),
            ClientInvariantResourceRuntime.Get(1341534804),
            ClientInvariantResourceRuntime.Get(1390887735),
            ClientInvariantResourceRuntime.Get(1667751819),
            ClientInvariantResourceRuntime.Get(1690539629),
            ClientInvariantResourceRuntime.Get(1484482762),
            ClientInvariantResourceRuntime.Get(1655095361),
            ClientInvariantResourceRuntime.Get(1301895445),
            ClientInvariantResourceRuntime.Get(1478708784),
            ClientInvariantResourceRuntime.Get(1650663747)
        };
        // Each counter key is wrapped in a resource pattern. ReadGpuCounters recovers the key by
        // stripping the StringTable.ResourceString596 prefix, or accepts the header as it is when
        // it passes IsMetricKey.
        columns.AddRange(gpuCounterKeys.Select(key => string.Format(
            CultureInfo.CurrentCulture,
            ClientInvariantResourceRuntime.Get(1347065152),
            key)));
        return columns;
    }

    /// <summary>
    /// Header row for the compact layout: identity and time columns, frame times, present times,
    /// then the raw counter keys. ReadGpuCounters accepts these keys when they pass IsMetricKey.
    /// </summary>
    private static IReadOnlyList<string> CompactSampleHeaders(IReadOnlyList<string> gpuCounterKeys)
    {
        return new[]
        {
            ClientInvariantResourceRuntime.Get(1454520558),
            ClientInvariantResourceRuntime.Get(1412154157),
            ClientInvariantResourceRuntime.Get(1372230852),
            ClientInvariantResourceRuntime.Get(1402429899),
            ClientInvariantResourceRuntime.Get(1569496085),
            ClientInvariantResourceRuntime.Get(1481995857),
            ClientInvariantResourceRuntime.Get(1478708784),
            ClientInvariantResourceRuntime.Get(1650663747)
        }.Concat(gpuCounterKeys).ToArray();
    }

    /// <summary>
    /// Compact counterpart of SampleRow. It writes only identity, times, frame data and counter
    /// values, matching CompactSampleHeaders by position. Every metric column the reader expects is
    /// absent and loads as zero or null.
    /// </summary>
    private static IReadOnlyList<string> CompactSampleRow(SessionSamplePoint sample, IReadOnlyList<string> gpuCounterKeys, long? deviceTimeOffsetMs)
    {
        var point = sample.Sample;
        var gpuCounters = point.GpuCounters ?? new Dictionary<string, double>(StringComparer.Ordinal);
        return new[]
        {
            sample.TimestampUnixMs.ToString(),
            sample.RelativeSeconds.ToString(ClientInvariantResourceRuntime.Get(1416765596), CultureInfo.InvariantCulture),
            sample.TimestampUnixMs.ToString(),
            FormatDeviceTime(sample.TimestampUnixMs, deviceTimeOffsetMs),
            point.SessionId,
            point.DeviceId,
            JsonSerializer.Serialize(point.FrameTimesMsX10 ?? [], CompactSerializerOptions),
            JsonSerializer.Serialize(point.FramePresentUnixMs ?? [], CompactSerializerOptions)
        }.Concat(gpuCounterKeys.Select(key => gpuCounters.TryGetValue(key, out var value) ? value.ToString(ClientInvariantResourceRuntime.Get(1377446346), CultureInfo.InvariantCulture) : string.Empty)).ToArray();
    }

    /// <summary>
    /// Screenshot row for the sheet. HasImage is written as one of two resource strings, the same
    /// two that ReadCellValue maps spreadsheet booleans to. Enums are written by name so
    /// ParseImageFormat and ParseKind can read them back.
    /// </summary>
    private static IReadOnlyList<string> ScreenshotRow(SessionScreenshotFrame frame) =>
        new[]
        {
            frame.TimestampUnixMs.ToString(),
            frame.RelativeSeconds.ToString(ClientInvariantResourceRuntime.Get(1416765596), CultureInfo.InvariantCulture),
            frame.SessionId,
            frame.DeviceId,
            frame.HasImage ? ClientInvariantResourceRuntime.Get(1682893947) : ClientInvariantResourceRuntime.Get(1409125067),
            frame.ImageBase64 ?? string.Empty,
            frame.Format.ToString(),
            frame.Kind.ToString(),
            frame.MaxLongEdge.ToString(),
            frame.Error ?? string.Empty
        };

    /// <summary>
    /// Two-cell key/value row for the summary sheet.
    /// </summary>
    private static IReadOnlyList<string> SummaryRow(string key, string value) => new[] { key, value };

    /// <summary>
    /// Expands every sample's frame times into one row per frame, with a time in milliseconds, the
    /// frame duration and the whole second the frame falls in. Samples are taken in time order, and
    /// those without frame times add nothing.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<string>> FrameTimelineRows(IReadOnlyList<SessionSamplePoint> samples)
    {
        var rows = new List<IReadOnlyList<string>>
        {
            new[] { ClientInvariantResourceRuntime.Get(1381106535), ClientInvariantResourceRuntime.Get(1588813516), ClientInvariantResourceRuntime.Get(1327234769) }
        };
        // The same session origin as AttachChartValues is used, so frame seconds here agree with
        // the chart buckets.
        var sessionStartUnixMs = FindFrameSessionStartUnixMs(samples);

        foreach (var sample in samples.OrderBy(sample => sample.RelativeSeconds))
        {
            var frameTimesMsX10 = sample.Sample.FrameTimesMsX10;
            // A null or empty list of frame times contributes no rows.
            if (frameTimesMsX10 is null || frameTimesMsX10.Count == 0)
            {
                continue;
            }

            var presentUnixMs = sample.Sample.FramePresentUnixMs;
            // Frame times are stored in tenths of a millisecond, hence the division by ten. The
            // frames are taken to end at the sample time, so the cursor starts one total duration
            // earlier, clamped at zero.
            var sampleStartMs = sample.RelativeSeconds * 1000d;
            var sampleDurationMs = frameTimesMsX10.Sum(value => Math.Max(0d, value / 10d));
            // Worked case: a sample at 2.0 s with [160, 170] gives durations 16 ms and 17 ms, a
            // total of 33 ms, and a cursor that starts at 1967 ms and then reads 1983 ms and 2000
            // ms.
            var cursorMs = Math.Max(0d, sampleStartMs - sampleDurationMs);
            for (var index = 0; index < frameTimesMsX10.Count; index++)
            {
                var frameDurationMs = frameTimesMsX10[index] / 10d;
                // Negative durations do not move the cursor backwards.
                cursorMs += Math.Max(0d, frameDurationMs);
                // A positive present time at the same index, measured from the session origin, is
                // preferred over the cursor estimate.
                var secondWindowMs = sessionStartUnixMs.HasValue
                    && presentUnixMs is not null
                    && index < presentUnixMs.Count
                    && presentUnixMs[index] > 0
                    ? presentUnixMs[index] - sessionStartUnixMs.Value
                    : cursorMs;
                // A present time at or before the origin falls back to the cursor, so no row gets
                // a negative or zero time when a cursor value exists.
                if (secondWindowMs <= 0)
                {
                    secondWindowMs = cursorMs;
                }

                // Without present times the earlier example yields rows (1983, 16, 1) and (2000,
                // 17, 2), since the third column floors the time to whole seconds.
                rows.Add(new[]
                {
                    secondWindowMs.ToString(ClientInvariantResourceRuntime.Get(1416765596), CultureInfo.InvariantCulture),
                    frameDurationMs.ToString(ClientInvariantResourceRuntime.Get(1416765596), CultureInfo.InvariantCulture),
                    Math.Max(0, (int)Math.Floor(secondWindowMs / 1000d)).ToString(CultureInfo.InvariantCulture)
                });
            }
        }

        return rows;
    }

    /// <summary>
    /// Header row plus one row per metric. A null value becomes an empty cell rather than zero.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<string>> MetricRows(MetricSet metrics)
    {
        var rows = new List<IReadOnlyList<string>>
        {
            new[] { ClientInvariantResourceRuntime.Get(1545983101), ClientInvariantResourceRuntime.Get(1523031773), ClientInvariantResourceRuntime.Get(1585719936), ClientInvariantResourceRuntime.Get(1687810911) }
        };
        rows.AddRange(metrics.Metrics.Select(metric => new[]
        {
            metric.DisplayName,
            metric.Value?.ToString(ClientInvariantResourceRuntime.Get(1416765596), CultureInfo.InvariantCulture) ?? string.Empty,
            metric.Unit,
            metric.Key
        }));
        return rows;
    }

    /// <summary>
    /// Chooses the counter columns. If every distinct key passes IsMetricKey, the keys are chart
    /// columns and get chart-aware ordering; otherwise they are sorted ordinally. With no counters
    /// at all the result is empty.
    /// </summary>
    private static IReadOnlyList<string> CollectGpuCounterKeys(IReadOnlyList<SessionSamplePoint> samples)
    {
        var keys = samples
            .SelectMany(sample => sample.Sample.GpuCounters?.Keys ?? Array.Empty<string>())
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // The same test as HasOnlyChartValueCounters, so compact layout and chart ordering are
        // chosen together.
        if (keys.Length != 0 && keys.All(IsMetricKey))
        {
            return OrderChartColumnKeys(samples);
        }

        return keys.OrderBy(key => key, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Orders chart column keys by chart first and series second. Charts keep the order in which
    /// their first key appears in the samples, and series within a chart are sorted by
    /// VersionedKeyComparer. Keys that do not split into three parts are left out.
    /// </summary>
    private static IReadOnlyList<string> OrderChartColumnKeys(IReadOnlyList<SessionSamplePoint> samples)
    {
        var orderByKey = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var key in samples.SelectMany(sample => sample.Sample.GpuCounters?.Keys ?? Array.Empty<string>()))
        {
            if (!orderByKey.ContainsKey(key) && SplitChartColumnKey(key).HasValue)
            {
                // Each key's first-appearance index is recorded once; later repeats keep the
                // original position.
                orderByKey[key] = orderByKey.Count;
            }
        }

        // SplitChartColumnKey cannot return null here, because only keys it split successfully
        // were added to orderByKey.
        return orderByKey.Keys
            .GroupBy(key => SplitChartColumnKey(key).Value.ChartTitle, StringComparer.Ordinal)
            .OrderBy(group => group.Min(key => orderByKey[key]))
            .SelectMany(group => group.OrderBy(key => key, new VersionedKeyComparer(orderByKey)))
            .ToArray();
    }

    /// <summary>
    /// True only when at least one counter exists and every distinct key passes IsMetricKey.
    /// </summary>
    private static bool HasOnlyChartValueCounters(IReadOnlyList<SessionSamplePoint> samples)
    {
        var keys = samples
            .SelectMany(sample => sample.Sample.GpuCounters?.Keys ?? Array.Empty<string>())
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        return keys.Length != 0 && keys.All(IsMetricKey);
    }

    /// <summary>
    /// Splits a chart column key on a resource separator. It needs exactly three parts, none blank;
    /// anything else returns null.
    /// </summary>
    private static (string ChartTitle, string SeriesName)? SplitChartColumnKey(string key)
    {
        var parts = key.Split(ClientInvariantResourceRuntime.Get(1678063559), StringSplitOptions.None);
        if (parts.Length != 3 || parts.Any(string.IsNullOrWhiteSpace))
        {
            return null;
        }

        // The first two parts are joined into one chart title used for grouping, and the third
        // part is the series name.
        return (string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1414796693), parts[0], parts[1]), parts[2]);
    }

    /// <summary>
    /// Adds one worksheet filled from the rows and registers it in the workbook under the given
    /// name. Tabs appear in the order of the calls.
    /// </summary>
    private static void AppendSheet(WorkbookPart workbookPart, Sheets sheets, string sheetName, IEnumerable<IReadOnlyList<string>> rows)
    {
        var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
        var sheetData = new SheetData();
        foreach (var values in rows)
        {
            var row = new Row();
            foreach (var value in values)
            {
                // Every cell is typed as a plain string, numbers included. ReadCellValue returns
                // such cells' text as it is, so values round-trip exactly as formatted.
                var cell = new Cell
                {
                    DataType = CellValues.String
                };
                // Null values become empty cells rather than missing cells, which keeps every row
                // at full width for the reader's positional cell reading.
                cell.CellValue = new CellValue(value ?? string.Empty);
                row.AppendChild(cell);
            }
            sheetData.AppendChild(row);
        }

        worksheetPart.Worksheet = new Worksheet(sheetData);
        // The relationship id ties the Sheet entry to the new worksheet part.
        var relationshipId = workbookPart.GetIdOfPart(worksheetPart);
        // Sheet ids are numbered from 1 in the order sheets are appended.
        var sheetId = (uint)(sheets.Count() + 1);
        sheets.Append(new Sheet
        {
            Id = relationshipId,
            SheetId = sheetId,
            Name = sheetName
        });
    }

    /// <summary>
    /// Rebuilds a package from a workbook written by WriteExcel. The file is opened read-only. The
    /// summary, samples and screenshot sheets must exist, or ReadSheetRows throws.
    /// </summary>
    private static SessionExportPackage ReadExcel(string filePath)
    {
        using var spreadsheet = SpreadsheetDocument.Open(filePath, false);
        var workbookPart = spreadsheet.WorkbookPart
            ?? throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1332007211));
        // Summary rows shorter than two cells are ignored. A repeated key in the first column
        // makes ToDictionary throw.
        var summaryValues = ReadSheetRows(workbookPart, ClientInvariantResourceRuntime.Get(1434938787))
            .Where(row => row.Count >= 2)
            .ToDictionary(row => row[0], row => row[1], StringComparer.Ordinal);
        // Missing summary keys read as empty strings, or zero for the timestamp. Android version
        // falls back to a second key when the first is blank.
        var capability = new CapabilitySnapshot
        {
            DeviceId = ReadSummaryValue(summaryValues, ClientInvariantResourceRuntime.Get(1481995857)),
            AndroidVersion = ReadSummaryValue(summaryValues, ClientInvariantResourceRuntime.Get(1665551817), ClientInvariantResourceRuntime.Get(1421998963)),
            GpuBackend = ReadSummaryValue(summaryValues, ClientInvariantResourceRuntime.Get(1454247562)),
            GpuModel = ReadNullableSummaryValue(summaryValues, ClientInvariantResourceRuntime.Get(1318282791)),
            Abi = ReadSummaryValue(summaryValues, ClientInvariantResourceRuntime.Get(1330917476)),
            MemoryProvider = ReadSummaryValue(summaryValues, ClientInvariantResourceRuntime.Get(1501763723)),
            FpsProvider = ReadSummaryValue(summaryValues, ClientInvariantResourceRuntime.Get(1331913978)),
            TimestampUnixMs = ReadLong(ReadSummaryValue(summaryValues, ClientInvariantResourceRuntime.Get(1523603839))),
            Status = ReadSummaryValue(summaryValues, ClientInvariantResourceRuntime.Get(1491297861))
        };
        // Capability counts as absent when device id, Android version and GPU backend are all
        // blank, so a workbook without capability rows loads with null capability.
        if (string.IsNullOrWhiteSpace(capability.DeviceId)
            && string.IsNullOrWhiteSpace(capability.AndroidVersion)
            && string.IsNullOrWhiteSpace(capability.GpuBackend))
        {
            capability = null;
        }
        var samples = ReadSamples(ReadSheetRows(workbookPart, ClientInvariantResourceRuntime.Get(1525238396)));
        var screenshots = ReadScreenshots(ReadSheetRows(workbookPart, ClientInvariantResourceRuntime.Get(1457765585)));
        // Unparseable or missing export times fall back to the current time, while a missing
        // upload time stays null.
        var exportedAt = DateTimeOffset.TryParse(ReadNullableSummaryValue(summaryValues, ClientInvariantResourceRuntime.Get(1643088842)), out var exportedAtParsed)
            ? exportedAtParsed
            : DateTimeOffset.UtcNow;
        DateTimeOffset? uploadedAt = DateTimeOffset.TryParse(ReadNullableSummaryValue(summaryValues, ClientInvariantResourceRuntime.Get(1552873814)), out var uploadedAtParsed)
            ? uploadedAtParsed
            : null;
        // Metadata also draws on the capability values decided just above.
        var metadata = ReadMetadata(summaryValues, capability);

        // Workbook imports get the format tag from StringTable.ResourceString595, separate from
        // the JSON document tag.
        return new SessionExportPackage(
            StringTable.ResourceString595(),
            ReadNullableSummaryValue(summaryValues, ClientInvariantResourceRuntime.Get(1452851339)),
            ReadNullableSummaryValue(summaryValues, ClientInvariantResourceRuntime.Get(1399898157)),
            capability,
            new SessionTimeline(samples, screenshots),
            exportedAt,
            metadata,
            uploadedAt);
    }

    /// <summary>
    /// Rebuilds app, device and creator info from summary keys. Each part is kept only if it holds
    /// a value. With all three empty, the result is null.
    /// </summary>
    private static SessionExportMetadata? ReadMetadata(
        IReadOnlyDictionary<string, string> summary,
        CapabilitySnapshot? capability)
    {
        var app = new SessionExportAppInfo(
            DisplayName: ReadNullableSummaryValue(summary, ClientInvariantResourceRuntime.Get(1439674655)),
            PackageName: ReadNullableSummaryValue(summary, ClientInvariantResourceRuntime.Get(1452851339)),
            Version: ReadNullableSummaryValue(summary, ClientInvariantResourceRuntime.Get(1324513451)),
            IconPngBytes: DecodeBase64(ReadNullableSummaryValue(summary, ClientInvariantResourceRuntime.Get(1475065714))),
            VersionCode: ReadNullableSummaryValue(summary, ClientInvariantResourceRuntime.Get(1362274306)));

        // Device fields fall back through other summary keys and then the capability: GPU model
        // tries the device key, then the capability key in the summary, then capability.GpuModel.
        var device = new SessionExportDeviceInfo(
            DeviceName: ReadNullableSummaryValue(summary, ClientInvariantResourceRuntime.Get(1393482662)),
            DeviceId: ReadNullableSummaryValue(summary, ClientInvariantResourceRuntime.Get(1481995857)) ?? capability?.DeviceId,
            SystemVersion: ReadNullableSummaryValue(summary, ClientInvariantResourceRuntime.Get(1582174099))
                ?? ReadNullableSummaryValue(summary, ClientInvariantResourceRuntime.Get(1665551817))
                ?? capability?.AndroidVersion,
            MemorySize: ReadNullableSummaryValue(summary, ClientInvariantResourceRuntime.Get(1364172091)),
            GpuModel: ReadNullableSummaryValue(summary, ClientInvariantResourceRuntime.Get(1469233331))
                ?? ReadNullableSummaryValue(summary, ClientInvariantResourceRuntime.Get(1318282791))
                ?? capability?.GpuModel,
            CpuModel: ReadNullableSummaryValue(summary, ClientInvariantResourceRuntime.Get(1430752676)));

        var creator = new SessionExportCreatorInfo(
            DisplayName: ReadNullableSummaryValue(summary, ClientInvariantResourceRuntime.Get(1603632466)),
            Identifier: ReadNullableSummaryValue(summary, ClientInvariantResourceRuntime.Get(1532399373)));

        // Returning null here keeps an empty metadata object out of the loaded package.
        if (!HasAnyValue(app) && !HasAnyValue(device) && !HasAnyValue(creator))
        {
            return null;
        }

        return new SessionExportMetadata(
            App: HasAnyValue(app) ? app : null,
            Device: HasAnyValue(device) ? device : null,
            Creator: HasAnyValue(creator) ? creator : null);
    }

    /// <summary>
    /// Parses the sample sheet. Row 0 is the header, and each later row becomes one sample point.
    /// Columns are found by header text, so full and compact layouts both load; absent columns read
    /// as zero, empty or null.
    /// </summary>
    private static IReadOnlyList<SessionSamplePoint> ReadSamples(IReadOnlyList<IReadOnlyList<string>> rows)
    {
        if (rows.Count == 0)
        {
            return [];
        }

        var headers = rows[0];
        var samples = new List<SessionSamplePoint>();
        for (var index = 1; index < rows.Count; index++)
        {
            var row = rows[index];
            // Rows with no timestamp text are skipped as blank rows.
            if (row.Count == 0 || string.IsNullOrWhiteSpace(ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1454520558))))
            {
                continue;
            }

            var timestampUnixMs = ReadLong(ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1454520558)));
            var relativeSeconds = ReadDouble(ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1412154157)));
            var customMetrics = ReadJson<IReadOnlyList<UnityCustomMetricPoint>>(ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1696434672)));
            var notes = ReadJson<IReadOnlyList<string>>(ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1400082730)));
            var frameTimes = ReadJson<IReadOnlyList<short>>(ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1478708784)));
            var presentTimes = ReadJson<IReadOnlyList<long>>(ReadOptionalValue(headers, row, ClientInvariantResourceRuntime.Get(1650663747)));
            // Counter values come from counter columns when there are any. Otherwise a JSON
            // counter dictionary column is tried, which may also be absent and yield null.
            var gpuCounters = ReadGpuCounters(headers, row);
            var counters = gpuCounters.Count > 0
                ? gpuCounters
                : ReadJson<IReadOnlyDictionary<string, double>>(ReadOptionalValue(headers, row, ClientInvariantResourceRuntime.Get(1358255591)));
            var gpuSemanticCounters = ReadJson<IReadOnlyList<GpuSemanticCounter>>(ReadOptionalValue(headers, row, ClientInvariantResourceRuntime.Get(1448740786)));
            var sampleSessionId = ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1569496085));
            var deviceId = ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1481995857));
            var appPid = ReadInt(ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1568267041)));
            var fps = ReadDouble(ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1478601521)));
            var frameTimeMs = ReadDouble(ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1415096043)));
            var cpuProcessPercent = ReadDouble(ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1660803213)));
            var cpuTotalPercent = ReadDouble(ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1332661996)));
            var gpuBackend = ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1454247562));
            var memoryPssKb = ReadInt(ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1450593411)));
            var memoryJavaKb = ReadInt(ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1579335012)));
            var memoryNativeKb = ReadInt(ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1327434556)));
            var cpuCorePercents = ReadJson<IReadOnlyList<double>>(ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1526548441)));
            var cpuCoreFreqKhz = ReadJson<IReadOnlyList<long>>(ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1609250722)));
            var gpuUsagePercent = ReadDouble(ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1692707236)));
            var gpuFreqKhz = ReadLong(ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1631782236)));
            var gpuModel = ReadOptionalValue(headers, row, ClientInvariantResourceRuntime.Get(1318282791));
            var cpuTemperatureCelsius = ReadDouble(ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1444269179)));
            var gpuTemperatureCelsius = ReadDouble(ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1447189316)));
            var memoryRssKb = ReadInt(ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1679264399)));
            var memorySwapKb = ReadInt(ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1540962209)));
            var memoryPssBreakdownKb = ReadJson<IReadOnlyDictionary<string, int>>(ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1439679528)));
            var memoryUssKb = ReadInt(ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1669337137)));
            var memoryVirtualKb = ReadInt(ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1351388219)));
            var memoryDetailBreakdownKb = ReadJson<IReadOnlyDictionary<string, int>>(ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1386958785)));
            // The arguments are positional and must follow SampleNotification's parameter order.
            // The slot after gpuModel and the three after present times are null because the sheet
            // has no columns for them. The relative milliseconds value is recomputed from the
            // seconds column.
            var sample = new SampleNotification(
                sampleSessionId,
                deviceId,
                appPid,
                fps,
                frameTimeMs,
                cpuProcessPercent,
                cpuTotalPercent,
                gpuBackend,
                memoryPssKb,
                memoryJavaKb,
                memoryNativeKb,
                cpuCorePercents,
                cpuCoreFreqKhz,
                gpuUsagePercent,
                gpuFreqKhz,
                counters,
                gpuSemanticCounters,
                gpuModel,
                null,
                cpuTemperatureCelsius,
                gpuTemperatureCelsius,
                memoryRssKb,
                memorySwapKb,
                memoryPssBreakdownKb,
                memoryUssKb,
                memoryVirtualKb,
                memoryDetailBreakdownKb,
                timestampUnixMs,
                (long)Math.Round(relativeSeconds * 1000d),
                ReadDouble(ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1487012218))),
                ReadDouble(ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1697045796))),
                ReadDouble(ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1630284734))),
                ReadDouble(ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1694981646))),
                ReadDouble(ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1460440501))),
                ReadDouble(ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1507968769))),
                ReadDouble(ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1605793012))),
                ReadDouble(ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1329746938))),
                ReadDouble(ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1341534804))),
                ReadDouble(ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1390887735))),
                ReadLong(ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1667751819))),
                ReadLong(ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1690539629))),
                ReadInt(ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1484482762))),
                ReadDouble(ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1655095361))),
                ReadInt(ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1301895445))),
                frameTimes,
                presentTimes,
                null,
                null,
                null,
                customMetrics,
                ReadOptionalValue(headers, row, ClientInvariantResourceRuntime.Get(1509329322)),
                notes);
            // The point keeps the parsed timestamp and relative seconds alongside the inner
            // sample.
            samples.Add(new SessionSamplePoint(timestampUnixMs, relativeSeconds, sample));
        }

        return samples;
    }

    /// <summary>
    /// Parses the screenshot sheet in the same header-driven way as ReadSamples, skipping rows
    /// without a timestamp.
    /// </summary>
    private static IReadOnlyList<SessionScreenshotFrame> ReadScreenshots(IReadOnlyList<IReadOnlyList<string>> rows)
    {
        if (rows.Count == 0)
        {
            return [];
        }

        var headers = rows[0];
        var screenshots = new List<SessionScreenshotFrame>();
        for (var index = 1; index < rows.Count; index++)
        {
            var row = rows[index];
            if (row.Count == 0 || string.IsNullOrWhiteSpace(ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1454520558))))
            {
                continue;
            }

            screenshots.Add(new SessionScreenshotFrame(
                ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1569496085)),
                ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1481995857)),
                ReadLong(ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1454520558))),
                ReadDouble(ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1412154157))),
                ReadOptionalValue(headers, row, ClientInvariantResourceRuntime.Get(1491716087)),
                ParseImageFormat(ReadOptionalValue(headers, row, ClientInvariantResourceRuntime.Get(1326071042))),
                ParseKind(ReadOptionalValue(headers, row, ClientInvariantResourceRuntime.Get(1492954355))),
                ReadInt(ReadValue(headers, row, ClientInvariantResourceRuntime.Get(1692788166))),
                ReadOptionalValue(headers, row, ClientInvariantResourceRuntime.Get(1663208212))));
        }

        return screenshots;
    }

    /// <summary>
    /// Returns every row of the named sheet as an array of cell texts. A missing sheet throws with
    /// the sheet name in the message.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<string>> ReadSheetRows(WorkbookPart workbookPart, string sheetName)
    {
        var sheet = workbookPart.Workbook.Descendants<Sheet>().FirstOrDefault(candidate => string.Equals(candidate.Name?.Value, sheetName, StringComparison.Ordinal))
            ?? throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1682773950), sheetName));
        var worksheetPart = (WorksheetPart)workbookPart.GetPartById(sheet.Id!);
        // Cells are taken in element order, not by their column references. The readers therefore
        // rely on each row holding one cell per column, as AppendSheet writes.
        return worksheetPart.Worksheet.Descendants<Row>()
            .Select(row => row.Elements<Cell>().Select(cell => ReadCellValue(workbookPart, cell)).ToArray())
            .ToArray();
    }

    /// <summary>
    /// Turns a cell into text. Untyped and string cells return their raw text, shared-string cells
    /// are resolved through the shared string table, and boolean cells become one of two resource
    /// strings.
    /// </summary>
    private static string ReadCellValue(WorkbookPart workbookPart, Cell cell)
    {
        var rawValue = cell.CellValue?.InnerText ?? string.Empty;
        if (cell.DataType is null)
        {
            return rawValue;
        }

        if (cell.DataType.Value == CellValues.SharedString)
        {
            // A non-numeric or out-of-range shared string index, or a missing table, gives an
            // empty string rather than an exception.
            return workbookPart.SharedStringTablePart?.SharedStringTable?.Elements<SharedStringItem>()
                .ElementAtOrDefault(int.TryParse(rawValue, out var index) ? index : -1)?.InnerText ?? string.Empty;
        }

        if (cell.DataType.Value == CellValues.Boolean)
        {
            return rawValue == ClientInvariantResourceRuntime.Get(1621154635) ? ClientInvariantResourceRuntime.Get(1682893947) : ClientInvariantResourceRuntime.Get(1409125067);
        }

        return rawValue;
    }

    /// <summary>
    /// A missing key reads as an empty string.
    /// </summary>
    private static string ReadSummaryValue(IReadOnlyDictionary<string, string> summary, string key) =>
        summary.TryGetValue(key, out var value) ? value : string.Empty;

    /// <summary>
    /// The fallback key is used when the first key is missing or only whitespace.
    /// </summary>
    private static string ReadSummaryValue(IReadOnlyDictionary<string, string> summary, string key, string fallbackKey)
    {
        var value = ReadSummaryValue(summary, key);
        return string.IsNullOrWhiteSpace(value) ? ReadSummaryValue(summary, fallbackKey) : value;
    }

    /// <summary>
    /// Blank and missing values both become null, which lets the ?? chains in ReadMetadata move on
    /// to the next source.
    /// </summary>
    private static string? ReadNullableSummaryValue(IReadOnlyDictionary<string, string> summary, string key) =>
        summary.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : null;

    /// <summary>
    /// Decodes the icon cell. Blank or malformed Base64 yields null instead of throwing.
    /// </summary>
    private static byte[]? DecodeBase64(string? encoded)
    {
        if (string.IsNullOrWhiteSpace(encoded))
        {
            return null;
        }

        try
        {
            return Convert.FromBase64String(encoded);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// An app info counts as present if any text field is non-blank or the icon has at least one
    /// byte.
    /// </summary>
    private static bool HasAnyValue(SessionExportAppInfo? info)
    {
        if (info is null)
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(info.DisplayName)
            || !string.IsNullOrWhiteSpace(info.PackageName)
            || !string.IsNullOrWhiteSpace(info.Version)
            || !string.IsNullOrWhiteSpace(info.VersionCode))
        {
            return true;
        }

        return info.IconPngBytes is { Length: > 0 };
    }

    /// <summary>
    /// Device info counts as present if any of its six text fields is non-blank.
    /// </summary>
    private static bool HasAnyValue(SessionExportDeviceInfo? info) =>
        info is not null
        && (!string.IsNullOrWhiteSpace(info.DeviceName)
            || !string.IsNullOrWhiteSpace(info.DeviceId)
            || !string.IsNullOrWhiteSpace(info.SystemVersion)
            || !string.IsNullOrWhiteSpace(info.MemorySize)
            || !string.IsNullOrWhiteSpace(info.GpuModel)
            || !string.IsNullOrWhiteSpace(info.CpuModel));

    /// <summary>
    /// Creator info counts as present if either field is non-blank.
    /// </summary>
    private static bool HasAnyValue(SessionExportCreatorInfo? info) =>
        info is not null
        && (!string.IsNullOrWhiteSpace(info.DisplayName)
            || !string.IsNullOrWhiteSpace(info.Identifier));

    /// <summary>
    /// Looks up a cell by header text. An unknown header or a row too short to reach the column
    /// gives an empty string.
    /// </summary>
    private static string ReadValue(IReadOnlyList<string> headers, IReadOnlyList<string> row, string key)
    {
        var index = IndexOf(headers, key);
        return index >= 0 && index < row.Count ? row[index] : string.Empty;
    }

    /// <summary>
    /// Same as ReadValue, but blank text becomes null, for fields where null and empty differ.
    /// </summary>
    private static string? ReadOptionalValue(IReadOnlyList<string> headers, IReadOnlyList<string> row, string key)
    {
        var value = ReadValue(headers, row, key);
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// Invariant integer parse, with 0 on failure. Empty cells therefore load as zero.
    /// </summary>
    private static int ReadInt(string value) =>
        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;

    /// <summary>
    /// Case-insensitive enum parse, with Unknown for null or unrecognised text. Enum.TryParse also
    /// accepts numeric strings.
    /// </summary>
    private static ScreenshotImageFormat ParseImageFormat(string? value) =>
        Enum.TryParse<ScreenshotImageFormat>(value, true, out var parsed) ? parsed : ScreenshotImageFormat.Unknown;

    private static ScreenshotKind ParseKind(string? value) =>
        Enum.TryParse<ScreenshotKind>(value, true, out var parsed) ? parsed : ScreenshotKind.Unknown;

    /// <summary>
    /// Invariant long parse, with 0 on failure.
    /// </summary>
    private static long ReadLong(string value) =>
        long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0L;

    /// <summary>
    /// With suppressZero the cell is empty whatever the value. With allowZero set, a zero value is
    /// written as empty and other values are printed.
    /// </summary>
    private static string FormatInt(int value, bool allowZero = false, bool suppressZero = false)
    {
        if (suppressZero || allowZero && value == 0)
        {
            return string.Empty;
        }
        return value.ToString();
    }

    private static string FormatLong(long value, bool allowZero = false, bool suppressZero = false)
    {
        if (suppressZero || allowZero && value == 0L)
        {
            return string.Empty;
        }
        return value.ToString();
    }

    /// <summary>
    /// Same rules as FormatInt. Only zero and values no larger than double.Epsilon count as zero.
    /// </summary>
    private static string FormatDouble(double value, bool allowZero = false, bool suppressZero = false)
    {
        if (suppressZero || allowZero && Math.Abs(value) <= double.Epsilon)
        {
            return string.Empty;
        }
        return value.ToString(ClientInvariantResourceRuntime.Get(1416765596), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Accepts thousands separators and exponent notation in invariant culture, with 0 on failure.
    /// </summary>
    private static double ReadDouble(string value) =>
        double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0d;

    /// <summary>
    /// Compares the start of GpuBackend with a resource prefix, ignoring case.
    /// </summary>
    private static bool IsMaliGpuSample(SampleNotification point) =>
        point.GpuBackend.StartsWith(ClientInvariantResourceRuntime.Get(1469059260), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when MetricStateResolver reports any non-default state for the key on this sample.
    /// </summary>
    private static bool HasMetricState(SampleNotification point, string key) =>
        MetricStateResolver.GetState(point, key) != default;

    /// <summary>
    /// Blank cells give the type's default. Malformed JSON makes the deserializer throw, which
    /// stops the whole load.
    /// </summary>
    private static T? ReadJson<T>(string? payload)
    {
        if (string.IsNullOrWhiteSpace(payload))
        {
            return default;
        }

        return JsonSerializer.Deserialize<T>(payload);
    }

    /// <summary>
    /// Collects counters from every header that either carries the counter prefix, which is
    /// stripped to recover the key, or passes IsMetricKey as it is. Blank or non-numeric cells are
    /// left out, so absent counters stay absent instead of becoming zero.
    /// </summary>
    private static IReadOnlyDictionary<string, double> ReadGpuCounters(
        IReadOnlyList<string> headers,
        IReadOnlyList<string> row)
    {
        var values = new Dictionary<string, double>(StringComparer.Ordinal);
        for (var index = 0; index < headers.Count; index++)
        {
            var header = headers[index];
            string key;
            if (header.StartsWith(StringTable.ResourceString596(), StringComparison.Ordinal))
            {
                key = header[StringTable.ResourceString596().Length..];
            }
            else if (IsMetricKey(header))
            {
                key = header;
            }
            else
            {
                continue;
            }

            if (double.TryParse(
                index < row.Count ? row[index] : string.Empty,
                NumberStyles.Float | NumberStyles.AllowThousands,
                CultureInfo.InvariantCulture,
                out var value))
            {
                // If two headers map to the same key, the later column wins.
                values[key] = value;
            }
        }

        return values;
    }

    /// <summary>
    /// Linear, ordinal, first-match header search; -1 when absent.
    /// </summary>
    private static int IndexOf(IReadOnlyList<string> headers, string key)
    {
        for (var index = 0; index < headers.Count; index++)
        {
            if (string.Equals(headers[index], key, StringComparison.Ordinal))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Orders series within a chart so numbered series sort by their number, for example "Core 2"
    /// before "Core 10". Anything else keeps first-appearance order.
    /// </summary>
    private sealed class VersionedKeyComparer : IComparer<string>
    {
        private readonly IReadOnlyDictionary<string, int> orderByKey;

        public VersionedKeyComparer(IReadOnlyDictionary<string, int> orderByKey)
        {
            this.orderByKey = orderByKey;
        }

        /// <summary>
        /// Nulls sort first. Keys that do not split into three parts fall back to plain ordinal
        /// order.
        /// </summary>
        public int Compare(string? x, string? y)
        {
            if (ReferenceEquals(x, y))
            {
                return 0;
            }

            if (x is null)
            {
                return -1;
            }

            if (y is null)
            {
                return 1;
            }

            var left = SplitChartColumnKey(x);
            var right = SplitChartColumnKey(y);
            if (left is null || right is null)
            {
                return StringComparer.Ordinal.Compare(x, y);
            }

            var result = CompareSeriesNames(left.Value.SeriesName, right.Value.SeriesName);
            // When series names do not settle the order, the key that appeared first in the
            // samples comes first.
            return result == 0 ? CompareByOrder(x, y) : result;
        }

        /// <summary>
        /// Compares names only when both contain a digit run: the text before the number, then the
        /// text after it, then the number as a value. For "Core 10" and "Core 2", prefix and suffix
        /// match and 2 &lt; 10 decides. In every other case it returns 0.
        /// </summary>
        private static int CompareSeriesNames(string left, string right)
        {
            var leftNumber = FindNumber(left);
            var rightNumber = FindNumber(right);
            if (leftNumber is { } leftPart && rightNumber is { } rightPart)
            {
                var prefixResult = StringComparer.Ordinal.Compare(left.Substring(0, leftPart.Start), right.Substring(0, rightPart.Start));
                if (prefixResult != 0)
                {
                    return prefixResult;
                }

                var suffixResult = StringComparer.Ordinal.Compare(
                    left[(leftPart.Start + leftPart.Length)..],
                    right[(rightPart.Start + rightPart.Length)..]);
                if (suffixResult != 0)
                {
                    return suffixResult;
                }

                var numberResult = leftPart.Value.CompareTo(rightPart.Value);
                if (numberResult != 0)
                {
                    return numberResult;
                }
            }

            return 0;
        }

        /// <summary>
        /// Keys missing from the order map sort last, and equal positions are settled ordinally, so
        /// the result is deterministic.
        /// </summary>
        private int CompareByOrder(string x, string y)
        {
            var leftOrder = orderByKey.TryGetValue(x, out var leftValue) ? leftValue : int.MaxValue;
            var rightOrder = orderByKey.TryGetValue(y, out var rightValue) ? rightValue : int.MaxValue;
            var result = leftOrder.CompareTo(rightOrder);
            return result == 0 ? StringComparer.Ordinal.Compare(x, y) : result;
        }

        /// <summary>
        /// Finds the first run of digits and returns its start, value and length, or null when
        /// there is none.
        /// </summary>
        private static (int Start, int Value, int Length)? FindNumber(string value)
        {
            var start = -1;
            for (var index = 0; index < value.Length; index++)
            {
                // char.IsDigit also matches non-ASCII digits. Those fail the invariant parse below
                // and give null.
                if (char.IsDigit(value[index]))
                {
                    start = index;
                    break;
                }
            }

            if (start < 0)
            {
                return null;
            }

            var end = start;
            while (end < value.Length && char.IsDigit(value[end]))
            {
                end++;
            }

            // A run too long for int, such as eleven nines, fails to parse and is treated as
            // having no number.
            if (!int.TryParse(value.Substring(start, end - start), NumberStyles.None, CultureInfo.InvariantCulture, out var number))
            {
                return null;
            }

            return (start, number, end - start);
        }
    }

    /// <summary>
    /// Compact JSON form of a package. One-letter property names keep the file small, and each
    /// sample or screenshot is a positional array whose index order is the contract between the row
    /// writers and ReadSample and ReadScreenshot.
    /// </summary>
    private sealed class SessionExportDocument
    {
        /// <summary>
        /// Format tag. Its presence on the root is how LoadPackage tells this form apart from a
        /// serialized package record.
        /// </summary>
        [JsonPropertyName("v")]
        public string FormatTag { get; set; } = string.Empty;
        [JsonPropertyName("p")]
        public string? TargetPackage { get; set; }
        [JsonPropertyName("n")]
        public string? SceneName { get; set; }
        [JsonPropertyName("c")]
        public CapabilityDocument? Capability { get; set; }
        /// <summary>
        /// Each inner list is one sample in SampleRow order, with trailing default values removed.
        /// </summary>
        [JsonPropertyName("s")]
        public IReadOnlyList<IReadOnlyList<object?>> Samples { get; set; } = [];
        [JsonPropertyName("h")]
        public IReadOnlyList<IReadOnlyList<object?>> Screenshots { get; set; } = [];
        [JsonPropertyName("m")]
        public SessionExportMetadata? Metadata { get; set; }
        [JsonPropertyName("x")]
        public long ExportedAtUnixMs { get; set; }
        [JsonPropertyName("u")]
        public long? UploadedAtUnixMs { get; set; }

        /// <summary>
        /// The tag comes from StringTable.ResourceString703, and FromJson requires exactly that
        /// value. Timestamps are stored as Unix milliseconds, so the offset part of ExportedAt is
        /// not kept.
        /// </summary>
        public static SessionExportDocument FromPackage(SessionExportPackage package) => new()
        {
            FormatTag = StringTable.ResourceString703(),
            TargetPackage = package.TargetPackage,
            SceneName = package.SceneName,
            Capability = CapabilityDocument.FromCapability(package.Capability),
            Samples = package.Timeline.Samples.Select(sample => SampleRow(sample)).ToArray(),
            Screenshots = package.Timeline.Screenshots.Select(ScreenshotRow).ToArray(),
            Metadata = package.Metadata,
            ExportedAtUnixMs = package.ExportedAt.ToUnixTimeMilliseconds(),
            UploadedAtUnixMs = package.UploadedAt?.ToUnixTimeMilliseconds()
        };

        /// <summary>
        /// Rebuilds a package from the compact document. It throws when the format tag differs.
        /// Missing optional properties default to null or empty, and a missing export time becomes
        /// the current time.
        /// </summary>
        public static SessionExportPackage FromJson(JsonElement root)
        {
            var format = root.GetProperty(ClientInvariantResourceRuntime.Get(1570115721)).GetString();
            // Ordinal comparison: any other tag, including one that differs only in case, throws
            // with the found value in the message.
            if (!string.Equals(format, StringTable.ResourceString703(), StringComparison.Ordinal))
            {
                throw new InvalidOperationException(string.Format(
                    CultureInfo.CurrentCulture,
                    ClientInvariantResourceRuntime.Get(1621031292),
                    format));
            }

            var targetPackage = root.TryGetProperty(ClientInvariantResourceRuntime.Get(1437951127), out var targetPackageElement) ? targetPackageElement.GetString() : null;
            var sceneName = root.TryGetProperty(ClientInvariantResourceRuntime.Get(1560106436), out var sceneNameElement) ? sceneNameElement.GetString() : null;
            var capability = root.TryGetProperty(ClientInvariantResourceRuntime.Get(1382729221), out var capabilityElement) && capabilityElement.ValueKind != JsonValueKind.Null
                ? CapabilityDocument.ToCapability(capabilityElement)
                : null;
            // Each array element is decoded positionally by ReadSample.
            var samples = root.TryGetProperty(ClientInvariantResourceRuntime.Get(1642864774), out var samplesElement)
                ? samplesElement.EnumerateArray().Select(ReadSample).ToArray()
                : [];
            var screenshots = root.TryGetProperty(ClientInvariantResourceRuntime.Get(1603319894), out var screenshotsElement)
                ? screenshotsElement.EnumerateArray().Select(ReadScreenshot).ToArray()
                : [];
            var metadata = root.TryGetProperty(ClientInvariantResourceRuntime.Get(1637685213), out var metadataElement) && metadataElement.ValueKind != JsonValueKind.Null
                ? JsonSerializer.Deserialize<SessionExportMetadata>(metadataElement, SerializerOptions)
                : null;
            // A present export time must be a JSON integer, because GetInt64 throws on any other
            // kind.
            var exportedAt = root.TryGetProperty(ClientInvariantResourceRuntime.Get(1303850283), out var exportedAtElement)
                ? DateTimeOffset.FromUnixTimeMilliseconds(exportedAtElement.GetInt64())
                : DateTimeOffset.UtcNow;
            DateTimeOffset? uploadedAt = root.TryGetProperty(ClientInvariantResourceRuntime.Get(1685616882), out var uploadedAtElement) && uploadedAtElement.ValueKind != JsonValueKind.Null
                ? DateTimeOffset.FromUnixTimeMilliseconds(uploadedAtElement.GetInt64())
                : null;

            return new SessionExportPackage(
                StringTable.ResourceString703(),
                targetPackage,
                sceneName,
                capability,
                new SessionTimeline(samples, screenshots),
                exportedAt,
                metadata,
                uploadedAt);
        }

        /// <summary>
        /// Writes one sample as a positional array. Index 18 holds semantic counters converted to
        /// GpuCounterDocument, and the last index, 47, holds frame times. Present timestamps are
        /// not part of the array.
        /// </summary>
        private static IReadOnlyList<object?> SampleRow(SessionSamplePoint sample)
        {
            var point = sample.Sample;
            return TrimTrailingNullColumns([
                sample.TimestampUnixMs,
                sample.RelativeSeconds,
                point.SessionId,
                point.DeviceId,
                point.AppPid,
                point.Fps,
                point.FrameTimeMs,
                point.CpuProcessPercent,
                point.CpuTotalPercent,
                point.GpuBackend,
                point.MemoryPssKb,
                point.MemoryJavaKb,
                point.MemoryNativeKb,
                point.CpuCorePercents,
                point.CpuCoreFreqKhz,
                point.GpuUsagePercent,
                point.GpuFreqKhz,
                point.GpuCounters,
                point.GpuSemanticCounters?.Select(GpuCounterDocument.FromSemanticCounter).ToArray(),
                point.GpuModel,
                point.CpuCoreGovernors,
                point.CpuTemperatureCelsius,
                point.GpuTemperatureCelsius,
                point.MemoryRssKb,
                point.MemorySwapKb,
                point.MemoryPssBreakdownKb,
                point.MemoryUssKb,
                point.MemoryVirtualKb,
                point.MemoryDetailBreakdownKb,
                point.UnityCustomMetrics,
                point.UnityCustomLabel,
                point.UnityCustomNotes,
                point.NetworkSendKbPerSecond,
                point.NetworkReceiveKbPerSecond,
                point.DiskReadBytesPerSecond,
                point.DiskWriteBytesPerSecond,
                point.CpuEnergy,
                point.GpuEnergy,
                point.NetworkEnergy,
                point.LocationEnergy,
                point.DisplayEnergy,
                point.OverheadEnergy,
                point.Wakeups,
                point.ContextSwitches,
                point.ThermalStatus,
                point.BatteryTemperatureCelsius,
                point.MemoryAvailableKb,
                point.FrameTimesMsX10
            ]);
        }

        /// <summary>
        /// Drops trailing entries that IsNull treats as empty, so samples with many unused late
        /// fields stay short. ReadSample reads indices past the end as zero or null, so the trimmed
        /// values load back as defaults.
        /// </summary>
        private static IReadOnlyList<object?> TrimTrailingNullColumns(IReadOnlyList<object?> source)
        {
            int lastNonNull;
            // Walks back from the end while the last kept entry is empty. Zero or empty values
            // before a non-empty one stay in place.
            for (lastNonNull = source.Count; lastNonNull > 0 && IsNull(source[lastNonNull - 1]); lastNonNull--)
            {
            }

            if (lastNonNull == source.Count)
            {
                // When nothing is trimmed, the original list is returned rather than a copy.
                return source;
            }

            var row = new object?[lastNonNull];
            for (var index = 0; index < lastNonNull; index++)
            {
                row[index] = source[index];
            }

            return row;
        }

        /// <summary>
        /// Defines "empty" for trimming: null, a string equal to StringTable.ResourceString377,
        /// numeric zero, and any empty array, list or dictionary of the types this row holds.
        /// </summary>
        private static bool IsNull(object? value) => value switch
        {
            null => true,
            string text => text == StringTable.ResourceString377(),
            int number => number == 0,
            long number => number == 0L,
            double number => Math.Abs(number) <= double.Epsilon,
            Array array => array.Length == 0,
            IReadOnlyCollection<double> values => values.Count == 0,
            IReadOnlyCollection<long> values => values.Count == 0,
            IReadOnlyCollection<short> values => values.Count == 0,
            IReadOnlyCollection<string> values => values.Count == 0,
            IReadOnlyCollection<UnityCustomMetricPoint> values => values.Count == 0,
            IReadOnlyCollection<GpuSemanticCounter> values => values.Count == 0,
            IReadOnlyCollection<GpuCounterDocument> values => values.Count == 0,
            IReadOnlyDictionary<string, double> values => values.Count == 0,
            IReadOnlyDictionary<string, int> values => values.Count == 0,
            _ => false
        };

        /// <summary>
        /// Screenshot array in the order ReadScreenshot expects. Enums are written by name, and
        /// trailing empty fields are trimmed the same way as for samples.
        /// </summary>
        private static IReadOnlyList<object?> ScreenshotRow(SessionScreenshotFrame frame) =>
            TrimTrailingNullColumns(
            [
                frame.SessionId,
                frame.DeviceId,
                frame.TimestampUnixMs,
                frame.RelativeSeconds,
                frame.ImageBase64,
                frame.Format.ToString(),
                frame.Kind.ToString(),
                frame.MaxLongEdge,
                frame.Error
            ]);

        /// <summary>
        /// Decodes one sample array by fixed index. Indices past the end give zero or null. The
        /// timestamp and relative milliseconds are rebuilt from indices 0 and 1, and the slot after
        /// frame times is null because the array holds no present times.
        /// </summary>
        private static SessionSamplePoint ReadSample(JsonElement element)
        {
            var values = element.EnumerateArray().ToArray();
            var timestampUnixMs = ReadLong(values, 0);
            var relativeSeconds = ReadDouble(values, 1);
            // Semantic counters at index 18 are decoded from their short-keyed objects by
            // GpuCounterDocument.ToSemanticCounter.
            var semanticCounters = ReadOptional(values, 18) is { } semanticElement
                ? semanticElement.EnumerateArray().Select(GpuCounterDocument.ToSemanticCounter).ToArray()
                : null;
            // Unity metrics at index 29 are read property by property, and missing properties
            // default to empty or zero.
            var unityMetrics = ReadOptional(values, 29) is { } metricsElement
                ? metricsElement.EnumerateArray().Select(ReadUnityCustomMetric).ToArray()
                : null;
            // Argument order must follow SampleNotification's parameters. Index 20 fills the slot
            // after the GPU model, and indices 30 and 31 feed the label and notes near the end,
            // out of numeric order.
            var sample = new SampleNotification(
                ReadString(values, 2),
                ReadString(values, 3),
                ReadInt(values, 4),
                ReadDouble(values, 5),
                ReadDouble(values, 6),
                ReadDouble(values, 7),
                ReadDouble(values, 8),
                ReadString(values, 9),
                ReadInt(values, 10),
                ReadInt(values, 11),
                ReadInt(values, 12),
                ReadDoubleArray(values, 13),
                ReadLongArray(values, 14),
                ReadDouble(values, 15),
                ReadLong(values, 16),
                ReadDoubleDictionary(values, 17),
                semanticCounters,
                ReadOptionalString(values, 19),
                ReadStringArray(values, 20),
                ReadDouble(values, 21),
                ReadDouble(values, 22),
                ReadInt(values, 23),
                ReadInt(values, 24),
                ReadIntDictionary(values, 25),
                ReadInt(values, 26),
                ReadInt(values, 27),
                ReadIntDictionary(values, 28),
                timestampUnixMs,
                (long)Math.Round(relativeSeconds * 1000d),
                ReadDouble(values, 32),
                ReadDouble(values, 33),
                ReadDouble(values, 34),
                ReadDouble(values, 35),
                ReadDouble(values, 36),
                ReadDouble(values, 37),
                ReadDouble(values, 38),
                ReadDouble(values, 39),
                ReadDouble(values, 40),
                ReadDouble(values, 41),
                ReadLong(values, 42),
                ReadLong(values, 43),
                ReadInt(values, 44),
                ReadDouble(values, 45),
                ReadInt(values, 46),
                ReadShortArray(values, 47),
                null,
                null,
                null,
                null,
                unityMetrics,
                ReadOptionalString(values, 30),
                ReadStringArray(values, 31));

            return new SessionSamplePoint(timestampUnixMs, relativeSeconds, sample);
        }

        /// <summary>
        /// Decodes a screenshot array by the same indices ScreenshotRow writes. Trimmed trailing
        /// fields read as null or zero.
        /// </summary>
        private static SessionScreenshotFrame ReadScreenshot(JsonElement element)
        {
            var values = element.EnumerateArray().ToArray();
            return new SessionScreenshotFrame(
                ReadString(values, 0),
                ReadString(values, 1),
                ReadLong(values, 2),
                ReadDouble(values, 3),
                ReadOptionalString(values, 4),
                SessionExporter.ParseImageFormat(ReadOptionalString(values, 5)),
                SessionExporter.ParseKind(ReadOptionalString(values, 6)),
                ReadInt(values, 7),
                ReadOptionalString(values, 8));
        }

        /// <summary>
        /// A missing or null string slot becomes an empty string.
        /// </summary>
        private static string ReadString(JsonElement[] values, int index) =>
            ReadOptionalString(values, index) ?? string.Empty;

        /// <summary>
        /// Past-the-end and JSON null both give null. Any other non-string kind makes GetString
        /// throw.
        /// </summary>
        private static string? ReadOptionalString(JsonElement[] values, int index)
        {
            if (index >= values.Length || values[index].ValueKind == JsonValueKind.Null)
            {
                return null;
            }

            return values[index].GetString();
        }

        /// <summary>
        /// A past-the-end slot gives 0, which is how trimmed trailing zeros load back.
        /// </summary>
        private static int ReadInt(JsonElement[] values, int index) =>
            index < values.Length ? values[index].GetInt32() : 0;

        private static long ReadLong(JsonElement[] values, int index) =>
            index < values.Length ? values[index].GetInt64() : 0L;

        private static double ReadDouble(JsonElement[] values, int index) =>
            index < values.Length ? values[index].GetDouble() : 0d;

        /// <summary>
        /// Returns the element only when it exists and is not JSON null, so the callers can branch
        /// with a pattern or ?..
        /// </summary>
        private static JsonElement? ReadOptional(JsonElement[] values, int index)
        {
            if (index >= values.Length || values[index].ValueKind == JsonValueKind.Null)
            {
                return null;
            }

            return values[index];
        }

        /// <summary>
        /// A missing or null slot gives null rather than an empty array.
        /// </summary>
        private static IReadOnlyList<double>? ReadDoubleArray(JsonElement[] values, int index) =>
            ReadOptional(values, index)?.EnumerateArray().Select(item => item.GetDouble()).ToArray();

        private static IReadOnlyList<long>? ReadLongArray(JsonElement[] values, int index) =>
            ReadOptional(values, index)?.EnumerateArray().Select(item => item.GetInt64()).ToArray();

        private static IReadOnlyList<short>? ReadShortArray(JsonElement[] values, int index) =>
            ReadOptional(values, index)?.EnumerateArray().Select(item => item.GetInt16()).ToArray();

        /// <summary>
        /// Null items inside a string array become empty strings.
        /// </summary>
        private static IReadOnlyList<string>? ReadStringArray(JsonElement[] values, int index) =>
            ReadOptional(values, index)?.EnumerateArray().Select(item => item.GetString() ?? string.Empty).ToArray();

        private static UnityCustomMetricPoint ReadUnityCustomMetric(JsonElement item) =>
            new(
                item.TryGetProperty(ClientInvariantResourceRuntime.Get(1469890641), out var name) ? name.GetString() ?? string.Empty : string.Empty,
                item.TryGetProperty(ClientInvariantResourceRuntime.Get(1652341023), out var key) ? key.GetString() ?? string.Empty : string.Empty,
                item.TryGetProperty(ClientInvariantResourceRuntime.Get(1404635145), out var scope) ? scope.GetString() ?? string.Empty : string.Empty,
                item.TryGetProperty(ClientInvariantResourceRuntime.Get(1678355361), out var unit) ? unit.GetString() ?? string.Empty : string.Empty,
                item.TryGetProperty(ClientInvariantResourceRuntime.Get(1346113833), out var value) ? value.GetDouble() : 0d);

        /// <summary>
        /// Counter dictionary, with keys compared ordinally.
        /// </summary>
        private static IReadOnlyDictionary<string, double> ReadDoubleDictionary(JsonElement[] values, int index) =>
            ReadNamedProperties(values, index, property => property.Value.GetDouble());

        private static IReadOnlyDictionary<string, int> ReadIntDictionary(JsonElement[] values, int index) =>
            ReadNamedProperties(values, index, property => property.Value.GetInt32());

        /// <summary>
        /// Reads a JSON object into a dictionary through the selector. A missing or JSON-null slot
        /// gives null, which callers pass straight into SampleNotification.
        /// </summary>
        private static IReadOnlyDictionary<string, TValue> ReadNamedProperties<TValue>(
            JsonElement[] values,
            int index,
            Func<JsonProperty, TValue> selector)
        {
            if (index >= values.Length || values[index].ValueKind == JsonValueKind.Null)
            {
                return null!;
            }

            return values[index].EnumerateObject().ToDictionary(
                property => property.Name,
                selector,
                StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Short-keyed JSON form of CapabilitySnapshot, written with the package document.
    /// </summary>
    private sealed class CapabilityDocument
    {
        [JsonPropertyName("d")]
        public string DeviceId { get; set; } = string.Empty;
        [JsonPropertyName("a")]
        public string AndroidVersion { get; set; } = string.Empty;
        [JsonPropertyName("b")]
        public string Abi { get; set; } = string.Empty;
        [JsonPropertyName("g")]
        public string GpuBackend { get; set; } = string.Empty;
        [JsonPropertyName("m")]
        public string MemoryProvider { get; set; } = string.Empty;
        [JsonPropertyName("f")]
        public string FpsProvider { get; set; } = string.Empty;
        [JsonPropertyName("t")]
        public long TimestampUnixMs { get; set; }
        [JsonPropertyName("s")]
        public string Status { get; set; } = string.Empty;
        [JsonPropertyName("o")]
        public string? GpuModel { get; set; }

        /// <summary>
        /// A null snapshot stays null, so the document's capability property is written as null and
        /// FromJson skips it.
        /// </summary>
        public static CapabilityDocument? FromCapability(CapabilitySnapshot? snapshot) =>
            snapshot is null
                ? null
                : new CapabilityDocument
                {
                    DeviceId = snapshot.DeviceId,
                    AndroidVersion = snapshot.AndroidVersion,
                    Abi = snapshot.Abi,
                    GpuBackend = snapshot.GpuBackend,
                    MemoryProvider = snapshot.MemoryProvider,
                    FpsProvider = snapshot.FpsProvider,
                    TimestampUnixMs = snapshot.TimestampUnixMs,
                    Status = snapshot.Status,
                    GpuModel = snapshot.GpuModel
                };

        /// <summary>
        /// Reads a capability object. Every property except the GPU model is required, and a
        /// missing one makes GetProperty throw, which stops the load.
        /// </summary>
        public static CapabilitySnapshot ToCapability(JsonElement element)
        {
            var snapshot = new CapabilitySnapshot
            {
                DeviceId = element.GetProperty(ClientInvariantResourceRuntime.Get(1372214607)).GetString() ?? string.Empty,
                AndroidVersion = element.GetProperty(ClientInvariantResourceRuntime.Get(1498674176)).GetString() ?? string.Empty,
                Abi = element.GetProperty(ClientInvariantResourceRuntime.Get(1506051325)).GetString() ?? string.Empty,
                GpuBackend = element.GetProperty(ClientInvariantResourceRuntime.Get(1675735667)).GetString() ?? string.Empty,
                MemoryProvider = element.GetProperty(ClientInvariantResourceRuntime.Get(1637685213)).GetString() ?? string.Empty,
                FpsProvider = element.GetProperty(ClientInvariantResourceRuntime.Get(1515815850)).GetString() ?? string.Empty,
                TimestampUnixMs = element.GetProperty(ClientInvariantResourceRuntime.Get(1425846680)).GetInt64(),
                Status = element.GetProperty(ClientInvariantResourceRuntime.Get(1642864774)).GetString() ?? string.Empty,
                GpuModel = element.TryGetProperty(ClientInvariantResourceRuntime.Get(1549017283), out var gpuModelElement)
                ? gpuModelElement.GetString()
                : null
            };
            return snapshot;
        }
    }

    /// <summary>
    /// Short-keyed JSON form of GpuSemanticCounter, used for index 18 of each sample array.
    /// </summary>
    private sealed class GpuCounterDocument
    {
        [JsonPropertyName("c")]
        public string Category { get; set; } = string.Empty;
        [JsonPropertyName("n")]
        public string DisplayName { get; set; } = string.Empty;
        [JsonPropertyName("v")]
        public double Value { get; set; }
        [JsonPropertyName("u")]
        public string Unit { get; set; } = string.Empty;
        [JsonPropertyName("k")]
        public string MetricKey { get; set; } = string.Empty;
        [JsonPropertyName("r")]
        public string RawCounter { get; set; } = string.Empty;
        [JsonPropertyName("p")]
        public string Status { get; set; } = string.Empty;

        /// <summary>
        /// Copies each field one-to-one.
        /// </summary>
        public static GpuCounterDocument FromSemanticCounter(GpuSemanticCounter counter) => new()
        {
            Category = counter.Category,
            DisplayName = counter.DisplayName,
            Value = counter.Value,
            Unit = counter.Unit,
            MetricKey = counter.MetricKey,
            RawCounter = counter.RawCounter,
            Status = counter.Status
        };

        /// <summary>
        /// Arguments follow GpuSemanticCounter's parameter order. All seven properties are
        /// required, and GetProperty throws if one is missing.
        /// </summary>
        public static GpuSemanticCounter ToSemanticCounter(JsonElement element) => new(
            element.GetProperty(ClientInvariantResourceRuntime.Get(1382729221)).GetString() ?? string.Empty,
            element.GetProperty(ClientInvariantResourceRuntime.Get(1560106436)).GetString() ?? string.Empty,
            element.GetProperty(ClientInvariantResourceRuntime.Get(1570115721)).GetDouble(),
            element.GetProperty(ClientInvariantResourceRuntime.Get(1685616882)).GetString() ?? string.Empty,
            element.GetProperty(ClientInvariantResourceRuntime.Get(1469464442)).GetString() ?? string.Empty,
            element.GetProperty(ClientInvariantResourceRuntime.Get(1573007158)).GetString() ?? string.Empty,
            element.GetProperty(ClientInvariantResourceRuntime.Get(1437951127)).GetString() ?? string.Empty);
    }
}
