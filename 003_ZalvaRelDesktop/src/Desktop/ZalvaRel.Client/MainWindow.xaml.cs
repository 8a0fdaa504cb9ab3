/*
 * Drives the package picker, the package presentation (icon and version) loading, session export,
 * local file paths, logging and the screenshot list for the main window. Package options are
 * sorted, given their presentation data and then filtered by the search box text. The selected
 * option can start a background capture whose cancellation source is kept in a field. Export reads
 * samples from the session store, builds metadata from the view model and the signed-in user, and
 * writes a file under the application's data folder. Screenshot selection and preview share one
 * reusable preview window field.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using JsonContexts;
using ZalvaRel.Application.Sessions;
using ZalvaRel.Contracts.Devices;
using ZalvaRel.Contracts.Messages;
using ZalvaRel.Infrastructure.Auth;
using ZalvaRel.Client.Resources;
using SessionExport;

namespace ZalvaRel.Desktop;

public partial class MainWindow : Window
{
    private void ApplyPackageSearchFilter()
    {
        // GetDefaultView returns null when the combo box has no items source yet, so filtering is
        // skipped until items exist.
        var view = CollectionViewSource.GetDefaultView(packageComboBox.ItemsSource);
        if (view == null)
        {
            return;
        }

        // The search box lives inside the combo box template, so it is found by part name and
        // cached. If the template is not applied yet the lookup yields null, the field stays null
        // and the next call tries again.
        packageSearchBox ??= packageComboBox.Template.FindName("PART_PackageSearchTextBox", packageComboBox) as TextBox;
        var searchText = packageSearchBox?.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(searchText))
        {
            // Setting the filter to null shows every item again. Refresh is needed so the view
            // re-evaluates what it shows.
            view.Filter = null;
            view.Refresh();
            return;
        }

        // The predicate captures this call's trimmed text, so each call installs a new filter.
        // Items that are not package options are hidden.
        view.Filter = item =>
        {
            if (item is not HandshakeViewModel.PackageOption option)
            {
                return false;
            }

            return MatchesPackageSearch(option, searchText);
        };
        view.Refresh();
    }

    /// <summary>
    /// A match is either the whole text as a substring of either name, or every separator-split
    /// segment found in either name. For example "google maps" against package
    /// "com.google.android.apps.maps" fails the whole-text check, but both segments occur, so it
    /// matches.
    /// </summary>
    private static bool MatchesPackageSearch(HandshakeViewModel.PackageOption option, string searchText)
    {
        var packageName = option.PackageName;
        var displayName = option.DisplayName;
        if (packageName.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
            displayName.Contains(searchText, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var segments = searchText.Split(
            new[] { ' ', '.', '_', '-' },
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Text made only of separators gives zero segments and so no match at this step.
        return segments.Length != 0 && segments.All(segment =>
            packageName.Contains(segment, StringComparison.OrdinalIgnoreCase) ||
            displayName.Contains(segment, StringComparison.OrdinalIgnoreCase));
    }

    private async Task<IReadOnlyList<HandshakeViewModel.PackageOption>> LoadPackageOptionsAsync(
        string deviceSerial,
        IReadOnlyList<InstalledPackage> packages)
    {
        // Options are sorted before their presentation data is loaded, and the loaded data is then
        // merged into that sorted list.
        var options = SortPackageOptions(packages
            .Select(HandshakeViewModel.PackageOption.Create)
            .ToArray());

        var presentations = await LoadPackagePresentationsAsync(deviceSerial, options);
        return ApplyPresentations(options, presentations);
    }

    private static IReadOnlyList<HandshakeViewModel.PackageOption> BuildPackageOptions(IReadOnlyList<InstalledPackage> packages)
    {
        // Foreground packages come first, then running ones, then ordinal name order. For example,
        // a running "b" comes before an idle "a".
        return packages
            .OrderByDescending(packageInfo => packageInfo.IsForeground)
            .ThenByDescending(packageInfo => packageInfo.IsRunning)
            .ThenBy(packageInfo => packageInfo.PackageName, StringComparer.Ordinal)
            .Select(HandshakeViewModel.PackageOption.Create)
            .ToArray();
    }

    private void CancelPresentationLoad()
    {
        // Cancel runs before Dispose so work still holding the token sees the cancellation.
        // Nulling the field makes repeated calls do nothing.
        deviceCancellation?.Cancel();
        deviceCancellation?.Dispose();
        deviceCancellation = null;
    }

    private void CancelPresentationCapture()
    {
        presentationCaptureCancellation?.Cancel();
        presentationCaptureCancellation?.Dispose();
        presentationCaptureCancellation = null;
        // The in-flight flag is cleared even when no capture was running.
        handshakeViewModel.SetSelectedPackagePresentationInFlight(false);
    }

    private void BeginPresentationCapture(HandshakeViewModel.PackageOption option)
    {
        // With no device picked from the list, a selection is built from the trimmed serial text.
        var selectedDevice = handshakeViewModel.SelectedDevice?.Selection ?? new DeviceSelection(handshakeViewModel.DeviceSerial.Trim());
        // Capture runs only with a capture service, a connected device on the default platform,
        // and an option still missing presentation data.
        if (captureService is null ||
            string.IsNullOrWhiteSpace(connectedDeviceSerial) ||
            !DeviceSelectionRules.IsDefaultPlatform(selectedDevice) ||
            !NeedsPresentationResolution(option))
        {
            return;
        }

        // Any earlier capture is cancelled first, so only one runs at a time. This also clears the
        // flag, which is set again below.
        CancelPresentationCapture();

        var cancellationSource = new CancellationTokenSource();
        presentationCaptureCancellation = cancellationSource;
        handshakeViewModel.SetSelectedPackagePresentationInFlight(true);
        // The task is not awaited, and the field keeps the source so a later call can cancel this
        // capture.
        _ = CapturePresentationAsync(option, connectedDeviceSerial, cancellationSource);
    }

    private HandshakeViewModel.PackageOption? FindPackageOption(string? targetPackage)
    {
        if (!string.IsNullOrWhiteSpace(targetPackage))
        {
            var normalizedPackageName = targetPackage.Trim();
            var matchedOption = handshakeViewModel.PackageOptions.FirstOrDefault(option =>
                string.Equals(option.PackageName, normalizedPackageName, StringComparison.Ordinal));
            if (matchedOption is not null)
            {
                return matchedOption;
            }
        }

        return handshakeViewModel.SelectedPackageOption;
    }

    private static bool NeedsPresentationResolution(HandshakeViewModel.PackageOption option)
    {
        // Presentation data counts as missing if it was never resolved, the icon is empty, or the
        // version is blank.
        return !option.HasPresentationResolved ||
               option.IconPngBytes is not { Length: > 0 } ||
               string.IsNullOrWhiteSpace(option.Version);
    }

    private IReadOnlyList<HandshakeViewModel.PackageOption> SortPackageOptions(
        IReadOnlyList<HandshakeViewModel.PackageOption> packageOptions)
    {
        var selectedPackageName = handshakeViewModel.SelectedPackageOption?.PackageName;

        // The selected package comes first, then foreground, then running. The original index
        // breaks ties, so the incoming order is kept among equals.
        return packageOptions
            .Select((option, index) => new { Option = option, Index = index })
            .OrderByDescending(entry => string.Equals(entry.Option.PackageName, selectedPackageName, StringComparison.Ordinal))
            .ThenByDescending(entry => entry.Option.IsForeground)
            .ThenByDescending(entry => entry.Option.IsRunning)
            .ThenBy(entry => entry.Index)
            .Select(entry => entry.Option)
            .ToArray();
    }

    private static void OpenInBrowser(string targetUrl)
    {
        // Shell execute lets the operating system open the target with its default handler.
        Process.Start(new ProcessStartInfo
        {
            FileName = targetUrl,
            UseShellExecute = true
        });
    }

    private void ShowError(Exception exception, string title)
    {
        MessageBox.Show(exception.Message, title, MessageBoxButton.OK, MessageBoxImage.Error);
    }

    private static void AppendToLog(string message)
    {
        try
        {
            // The directory is created on every call. Any failure is swallowed, so logging never
            // throws into its caller.
            Directory.CreateDirectory(Path.GetDirectoryName(LocalDataFilePath)!);
            File.AppendAllText(LocalDataFilePath, $"[{DateTimeOffset.Now:O}] {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    private bool TryGetSelectionRange(out double startSeconds, out double endSeconds)
    {
        // Charts are scanned in section order, and the first visible chart with a usable selection
        // wins.
        foreach (var chart in handshakeViewModel.MetricChartSections.SelectMany(section => section.Charts))
        {
            if (!chart.IsSelectionSummaryVisible)
            {
                continue;
            }

            if (chart.SelectionStartSeconds is not null && chart.SelectionEndSeconds is not null)
            {
                // The ends are put in order, so a drag from 12.5 back to 4 gives 4 to 12.5. A
                // zero-width selection is skipped and the scan continues.
                var start = Math.Min(chart.SelectionStartSeconds.Value, chart.SelectionEndSeconds.Value);
                var end = Math.Max(chart.SelectionStartSeconds.Value, chart.SelectionEndSeconds.Value);
                if (Math.Abs(start - end) > double.Epsilon)
                {
                    startSeconds = start;
                    endSeconds = end;
                    return true;
                }
            }
        }

        startSeconds = 0;
        endSeconds = 0;
        return false;
    }

    private async Task<SessionExportPackage?> BuildExportPackageAsync()
    {
        // While sampling runs, a status is shown and an empty Background-priority dispatcher
        // operation is awaited, so higher-priority queued work runs before the samples are read.
        if (handshakeViewModel.SessionState == "Running")
        {
            handshakeViewModel.SetSamplingStartStatus(MainWindowText.FlushingStatus);
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);
        }

        // No samples means a message and a null result, which callers must handle.
        if (sessionStore.Timeline.Samples.Count == 0)
        {
            MessageBox.Show(MainWindowText.NoSampleDataSavedMessage, MainWindowText.SaveTitle, MessageBoxButton.OK, MessageBoxImage.Information);
            return null;
        }

        var exportPackage = sessionStore.CreateExportPackage();
        // The with expression returns a copy carrying the built metadata.
        return exportPackage with { Metadata = BuildExportMetadata(exportPackage) };
    }

    private SessionExportMetadata BuildExportMetadata(SessionExportPackage package)
    {
        var selectedPackage = FindPackageOption(package.TargetPackage);
        var connectedDeviceDetails = handshakeViewModel.ConnectedDeviceDetails;
        var capability = package.Capability;

        // Each text field is trimmed and blanks become null. The icon bytes are copied so the
        // export does not share the option's array.
        var appInfo = new SessionExportAppInfo(
            TrimOrNull(selectedPackage?.DisplayName),
            TrimOrNull(selectedPackage?.PackageName ?? package.TargetPackage),
            TrimOrNull(selectedPackage?.Version),
            selectedPackage?.IconPngBytes is { Length: > 0 } iconPngBytes ? iconPngBytes.ToArray() : null,
            TrimOrNull(selectedPackage?.VersionCode));

        // Live device details are preferred, with the capability snapshot as fallback, except for
        // the device id, where the capability comes first.
        var deviceInfo = new SessionExportDeviceInfo(
            TrimOrNull(connectedDeviceDetails?.DeviceName ?? handshakeViewModel.SelectedDevice?.DisplayName),
            TrimOrNull(capability?.DeviceId ?? connectedDeviceDetails?.SerialNumber),
            TrimOrNull(ResolveDeviceSystem(connectedDeviceDetails, capability)),
            TrimOrNull(connectedDeviceDetails?.Ram),
            TrimOrNull(connectedDeviceDetails?.GpuInfo ?? capability?.GpuModel),
            TrimOrNull(connectedDeviceDetails?.CpuInfo));

        var creatorInfo = new SessionExportCreatorInfo(
            TrimOrNull(authenticatedSession.User.DisplayLabel),
            TrimOrNull(authenticatedSession.User.Identifier));

        // A section is left null when none of its fields has a value.
        return new SessionExportMetadata(
            HasAppInfo(appInfo) ? appInfo : null,
            HasDeviceInfo(deviceInfo) ? deviceInfo : null,
            HasCreatorInfo(creatorInfo) ? creatorInfo : null);
    }

    private static bool HasAppInfo(SessionExportAppInfo appInfo)
    {
        return !string.IsNullOrWhiteSpace(appInfo.DisplayName)
               || !string.IsNullOrWhiteSpace(appInfo.PackageName)
               || !string.IsNullOrWhiteSpace(appInfo.Version)
               || !string.IsNullOrWhiteSpace(appInfo.VersionCode)
               || appInfo.IconPngBytes is { Length: > 0 };
    }

    private static bool HasDeviceInfo(SessionExportDeviceInfo deviceInfo)
    {
        return !string.IsNullOrWhiteSpace(deviceInfo.DeviceName)
               || !string.IsNullOrWhiteSpace(deviceInfo.DeviceId)
               || !string.IsNullOrWhiteSpace(deviceInfo.SystemVersion)
               || !string.IsNullOrWhiteSpace(deviceInfo.MemorySize)
               || !string.IsNullOrWhiteSpace(deviceInfo.GpuModel)
               || !string.IsNullOrWhiteSpace(deviceInfo.CpuModel);
    }

    private static bool HasCreatorInfo(SessionExportCreatorInfo creatorInfo)
    {
        return !string.IsNullOrWhiteSpace(creatorInfo.DisplayName)
               || !string.IsNullOrWhiteSpace(creatorInfo.Identifier);
    }

    private static string? TrimOrNull(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private static string? ResolveDeviceSystem(ConnectedDeviceDetails? details, CapabilitySnapshot? capability)
    {
        // The reported system wins. Otherwise a bare capability version such as "13" becomes
        // "Android 13", while "Android 14" is kept as is.
        if (!string.IsNullOrWhiteSpace(details?.DeviceSystem))
        {
            return details.DeviceSystem;
        }

        if (capability is null || string.IsNullOrWhiteSpace(capability.AndroidVersion))
        {
            return null;
        }

        return capability.AndroidVersion.StartsWith("Android", StringComparison.OrdinalIgnoreCase)
            ? capability.AndroidVersion
            : $"Android {capability.AndroidVersion}";
    }

    private static void WriteExportFile(
        string filePath,
        SessionExportFormat format,
        SessionExportPackage package,
        DateTimeOffset uploadedAt)
    {
        // A blank path means nothing is written. Write failures are swallowed, so callers get no
        // signal.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        try
        {
            // The upload time is stamped on a copy of the package, not on the caller's instance.
            SessionExporter.WriteInFormat(package with { UploadedAt = uploadedAt }, filePath, format);
        }
        catch
        {
        }
    }

    private double GetSessionDurationSeconds()
    {
        // The latest relative time is floored, so 61.8 seconds gives 61. No samples gives 0.
        return Math.Floor(sessionStore.Timeline.Samples.Select(sample => sample.RelativeSeconds).DefaultIfEmpty(0d).Max());
    }

    private string BuildExportFilePath(bool isInternalPath)
    {
        var dataDirectory = Path.Combine(AppContext.BaseDirectory, "data");
        Directory.CreateDirectory(dataDirectory);

        // The name source falls back from scene name to display name, then target package, then
        // the default prefix.
        var sceneSource = handshakeViewModel.SceneName;
        if (string.IsNullOrWhiteSpace(sceneSource))
        {
            sceneSource = handshakeViewModel.SelectedPackageOption?.DisplayName;
        }

        if (string.IsNullOrWhiteSpace(sceneSource))
        {
            sceneSource = handshakeViewModel.TargetPackage;
        }

        if (string.IsNullOrWhiteSpace(sceneSource))
        {
            sceneSource = MainWindowText.DefaultRecordingPrefix;
        }

        var safeFileName = SanitizeFileName(sceneSource);
        // The format comes from resources and uses the current culture, with a local-time
        // timestamp.
        var fileName = string.Format(
            CultureInfo.CurrentCulture,
            MainWindowText.AutomaticRecordingFileNameFormat,
            safeFileName,
            DateTime.Now.ToString(MainWindowText.FileTimestampFormat));

        // WithExportExtension replaces whatever extension the combined path ends with.
        return WithExportExtension(Path.Combine(dataDirectory, fileName));
    }

    internal static string WithExportExtension(string filePath)
    {
        return Path.ChangeExtension(filePath, ".kitty");
    }

    private static string SanitizeFileName(string value)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        var builder = new StringBuilder(value.Length);
        var trimmedValue = value.Trim();

        // Each character invalid in a file name becomes an underscore. A whitespace-only value
        // leaves the builder empty and yields the default prefix.
        foreach (var ch in trimmedValue)
        {
            builder.Append(invalidChars.Contains(ch) ? '_' : ch);
        }

        return builder.Length == 0 ? MainWindowText.DefaultRecordingPrefix : builder.ToString();
    }

    private static string GetOutputDirectory()
    {
        var applicationDirectory = AppContext.BaseDirectory;
        var playbackDirectory = Path.Combine(applicationDirectory, "data");

        // Unlike BuildExportFilePath, this never creates the data folder. It falls back to the
        // base directory when the folder is missing.
        return Directory.Exists(playbackDirectory) ? playbackDirectory : applicationDirectory;
    }

    private static string GetUserInitial(AuthenticatedSession session)
    {
        var label = session.User.DisplayLabel;
        if (string.IsNullOrWhiteSpace(label))
        {
            return MainWindowText.DefaultAvatarLetter;
        }

        // The first character of the trimmed label is upper-cased invariantly, so "  zed" gives
        // "Z".
        return label.Trim()[0].ToString().ToUpperInvariant();
    }

    private void ScreenshotListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A selected frame asks the view model to bring it into view. Clearing the selection
        // passes null.
        if (deviceList.SelectedItem is ScreenshotFrameViewModel item)
        {
            handshakeViewModel.SelectScreenshotFrame(item, bringIntoView: true);
        }
        else
        {
            handshakeViewModel.SelectScreenshotFrame(null);
        }

        ScrollScreenshotIntoView();
    }

    private void ScreenshotListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (deviceList.SelectedItem is not ScreenshotFrameViewModel item || item.Image is null)
        {
            return;
        }

        // A loaded preview window is reused. Otherwise a new one is created, owned by this window.
        if (previewWindow is null || !previewWindow.IsLoaded)
        {
            previewWindow = new ScreenshotPreviewWindow(item)
            {
                Owner = this
            };

            // The Closed handler clears the field, so the next double-click creates a fresh
            // window.
            previewWindow.Closed += OnScreenshotPreviewClosed;
            previewWindow.Show();
            return;
        }

        previewWindow.ShowFrame(item);
        previewWindow.Owner = this;
        previewWindow.Activate();
        previewWindow.Focus();
    }

    private void OnScreenshotPreviewClosed(object? sender, EventArgs e)
    {
        if (previewWindow is not null)
        {
            // Unsubscribing drops this window's handler from the closed preview.
            previewWindow.Closed -= OnScreenshotPreviewClosed;
            previewWindow = null;
        }
    }

    private void ScrollScreenshotIntoView()
    {
        if (handshakeViewModel.ScreenshotFrameToBringIntoView is null)
        {
            return;
        }

        // UpdateLayout brings item containers up to date before scrolling. The request is cleared
        // afterwards, so each request scrolls once.
        deviceList.UpdateLayout();
        deviceList.ScrollIntoView(handshakeViewModel.ScreenshotFrameToBringIntoView);

        handshakeViewModel.ClearScreenshotBringIntoViewRequest();
    }
}
