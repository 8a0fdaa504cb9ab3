/*
 * Handles session work for the main window: fetching presentation details for a chosen package,
 * exporting recorded sessions to files with an optional upload, switching a wireless device back
 * to USB, and ending a running session when a busy message arrives. Both export paths build a
 * package, attach chart values, trim it to a time range, ask for a target through
 * SessionSaveDialog, write the file, and then may call SaveExportAsync. The field
 * presentationCaptureCancellation marks which capture is current. isDeviceSelectionSuppressed is
 * raised only while code changes the device or package selection itself, and a finally block
 * always resets it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using JsonContexts;
using ZalvaRel.Application.Sessions;
using ZalvaRel.Contracts.Devices;
using ZalvaRel.Contracts.Resources;
using SessionExport;

namespace ZalvaRel.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// The package info is fetched with ConfigureAwait(false), so the rest may run off the UI
    /// thread. That is why the apply step goes through the Dispatcher.
    /// </summary>
    private async Task CapturePresentationAsync(HandshakeViewModel.PackageOption option, string deviceSerial, CancellationTokenSource cancellationSource)
    {
        PackageConnectContext context = new PackageConnectContext
        {
            cancellationSource = cancellationSource,
            deviceSerial = deviceSerial,
            Owner = this,
            option = option
        };
        if (captureService == null)
        {
            return;
        }
        try
        {
            try
            {
                context.presentation = await captureService.GetPackageInfo(context.deviceSerial, context.option.PackageName, context.cancellationSource.Token).ConfigureAwait(false);
                // A capture cancelled while its fetch was running stops here and drops its result.
                // The OperationCanceledException is swallowed below.
                context.cancellationSource.Token.ThrowIfCancellationRequested();
                await Dispatcher.InvokeAsync(context.ApplyPresentationIfCurrent);
            }
            catch (OperationCanceledException)
            {
            }
        }
        finally
        {
            // Cleanup runs only if this capture's token source is still the current one. If a
            // newer capture has replaced the field, that capture owns its source and its in-flight
            // flag, so neither is touched here.
            if (presentationCaptureCancellation == context.cancellationSource)
            {
                presentationCaptureCancellation.Dispose();
                presentationCaptureCancellation = null;
                handshakeViewModel.SetSelectedPackagePresentationInFlight(false);
            }
        }
    }

    private async void SaveSession(bool selectionRangeOnly)
    {
        // When BuildExportPackageAsync yields null, the method returns without showing a message.
        if (await BuildExportPackageAsync() is not { } exportedPackage)
        {
            return;
        }
        // Chart values are attached before any trimming, so TrimToRange also trims them.
        SessionExportPackage sessionExportPackage = SessionExporter.AttachChartValues(exportedPackage, handshakeViewModel.CreateSelectedChartExportPaths(), handshakeViewModel.CurrentTimelinePlatform);
        if (selectionRangeOnly)
        {
            // A range-only export needs a selection. Without one, an information box is shown and
            // nothing is written.
            if (!TryGetSelectionRange(out double startSeconds, out double endSeconds))
            {
                MessageBox.Show(this, Localizer.Service.Get(103215105), Localizer.Service.Get(279278363), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            sessionExportPackage = SessionExporter.TrimToRange(sessionExportPackage, startSeconds, endSeconds);
        }
        SessionSaveDialog val = new SessionSaveDialog(selectionRangeOnly ? GetLocalizedText(205581705) : GetLocalizedText(484420741), selectionRangeOnly ? GetLocalizedText(480311584) : GetLocalizedText(103578338), BuildExportFilePath(selectionRangeOnly))
        {
            Owner = this
        };
        // GetValueOrDefault treats a null dialog result as false. A cancelled dialog or a missing
        // SaveRequest therefore writes nothing.
        if (!val.ShowDialog().GetValueOrDefault() || val.SaveRequest == null)
        {
            return;
        }
        try
        {
            // The write and the analytics event share one try block. A failure in either shows the
            // save error and skips the upload.
            SessionExporter.WriteInFormat(sessionExportPackage, val.SaveRequest.FilePath, val.SaveRequest.Format);
            analyticsTracker.TrackEvent(UploadMessages.UploadText24, null, new Dictionary<string, string>
            {
                [ClientInvariantResourceRuntime.Get(1429940528)] = val.SaveRequest.Format.ToString(),
                [ClientInvariantResourceRuntime.Get(1468724543)] = selectionRangeOnly.ToString(CultureInfo.InvariantCulture)
            }, null);
        }
        catch (Exception exception)
        {
            ShowError(exception, GetLocalizedText(247582562));
            return;
        }
        // An upload happens only after the local write has succeeded and only if the dialog asked
        // for it.
        if (!val.SaveRequest.UploadAfterSave)
        {
            return;
        }
        try
        {
            await SaveExportAsync(sessionExportPackage, val.SaveRequest.FilePath, val.SaveRequest.Format, () => GetLocalizedText(320186033));
        }
        catch (Exception exception2)
        {
            ShowError(exception2, GetLocalizedText(278625669));
        }
    }

    /// <summary>
    /// Stopping a session exports only the recorded range. Without a start and an end it shows a
    /// message and exports nothing. Unlike SaveSession, this path sends no analytics event after
    /// writing.
    /// </summary>
    private async void OnSessionStopped()
    {
        if (!handshakeViewModel.HasRecordingRange || !handshakeViewModel.RecordingStartSeconds.HasValue || !handshakeViewModel.RecordingEndSeconds.HasValue)
        {
            MessageBox.Show(this, GetLocalizedText(286182698), Localizer.Service.Get(312109171), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The range bounds are read before the await, so changes made to the view model during the
        // export build do not shift the trim.
        double rangeStart = handshakeViewModel.RecordingStartSeconds.Value;
        double rangeEnd = handshakeViewModel.RecordingEndSeconds.Value;
        if (await BuildExportPackageAsync() is not { } exportedPackage)
        {
            return;
        }
        SessionExportPackage sessionExportPackage = SessionExporter.TrimToRange(SessionExporter.AttachChartValues(exportedPackage, handshakeViewModel.CreateSelectedChartExportPaths(), handshakeViewModel.CurrentTimelinePlatform), rangeStart, rangeEnd);
        SessionSaveDialog val = new SessionSaveDialog(GetLocalizedText(309790113), GetLocalizedText(336334931), BuildExportFilePath(true))
        {
            Owner = this
        };
        if (!val.ShowDialog().GetValueOrDefault() || val.SaveRequest == null)
        {
            return;
        }
        try
        {
            SessionExporter.WriteInFormat(sessionExportPackage, val.SaveRequest.FilePath, val.SaveRequest.Format);
        }
        catch (Exception exception)
        {
            ShowError(exception, GetLocalizedText(392096241));
            return;
        }
        if (val.SaveRequest.UploadAfterSave)
        {
            try
            {
                await SaveExportAsync(sessionExportPackage, val.SaveRequest.FilePath, val.SaveRequest.Format, () => GetLocalizedText(391950072));
            }
            catch (Exception exception2)
            {
                ShowError(exception2, GetLocalizedText(438756725));
            }
        }
    }

    private async Task StartPackageOnProcessAsync(HandshakeViewModel.PackageOption package, InstalledProcess process)
    {
        // The option is looked up by ordinal package name in the current PackageOptions list, so
        // the view model gets its own instance. The passed-in option is used only when no name
        // matches.
        HandshakeViewModel.PackageOption selectedPackage = handshakeViewModel.PackageOptions.FirstOrDefault(option => string.Equals(option.PackageName, package.PackageName, StringComparison.Ordinal)) ?? package;
        isDeviceSelectionSuppressed = true;
        try
        {
            handshakeViewModel.SelectSubProcess(selectedPackage, process);
            packageComboBox.IsDropDownOpen = false;
        }
        finally
        {
            // The flag is reset in finally, so an exception from SelectSubProcess cannot leave
            // selection handling suppressed.
            isDeviceSelectionSuppressed = false;
        }
        // The flow id is taken before the session log and capture start, and the same id is
        // awaited at the end.
        Guid analyticsFlowId = GetDeviceFlowId();
        Logger.BeginSession(handshakeViewModel.DeviceSerial.Trim(), selectedPackage.PackageName);
        Logger.Write(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1663164106), process.ProcessName, process.Pid));
        BeginPresentationCapture(selectedPackage);
        await AwaitFlowAsync(analyticsFlowId);
    }

    /// <summary>
    /// If cancellation is requested before dispatch, nothing happens. Once on the UI thread, the
    /// token is not checked again, and the session is torn down only if one is active.
    /// </summary>
    private async Task ShowBusyMessageAsync(string message, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }
        await Dispatcher.InvokeAsync(delegate
        {
            if (sessionRunner.HasActiveSession)
            {
                continuousScreenshotsOn = false;
                stopSessionUseCase.Execute();
                // Releasing admission is started but not awaited, so the teardown steps below do
                // not wait for it.
                _ = activityLog.ReleaseAdmissionAsync(CancellationToken.None);
                FinishChartFlow(ProductMessages.ProductText08);
                // Sampling is turned off with the busy message as its reason, and the same message
                // then appears in the notice.
                handshakeViewModel.SetSamplingEntitlement(false, message);
                ResetDeviceState();
                RefreshSessionView();
                ShowNotice(GetLocalizedText(115219308), message);
            }
        });
    }

    private async void OnPackageOptionMouseUp(object sender, MouseButtonEventArgs e)
    {
        // The event is marked handled before the checks, so it stops here even when the option is
        // not acted on. Only Android devices outside a retry react.
        e.Handled = true;
        if (sender is Button { DataContext: HandshakeViewModel.PackageOption option } && handshakeViewModel.SelectedDevice?.Platform == DevicePlatform.Android && !isRetryInProgress)
        {
            // The drop-down opens before the details load, so it appears while the await is still
            // pending.
            ShowSubProcessDropDown(option, true);
            await LoadPackageDetailsAsync(option);
        }
    }

    private async Task<bool> CheckUsbDeviceAsync(string usbSerial)
    {
        DeviceRefreshContext context = new DeviceRefreshContext
        {
            Owner = this,
            usbSerial = usbSerial,
            wirelessSerial = connectedDeviceSerial
        };
        // With no wireless connection there is nothing to switch, which counts as success. The
        // method returns false only when an exception has been reported.
        if (string.IsNullOrWhiteSpace(context.wirelessSerial))
        {
            return true;
        }
        try
        {
            handshakeViewModel.SetRefreshInFlight(true);
            // The mode switch and the device listing run on the thread pool so the UI thread is
            // not blocked.
            await Task.Run(context.SwitchToUsbMode);
            IReadOnlyList<ConnectedDevice> devices = await Task.Run(context.ListConnectedDevices);
            isDeviceSelectionSuppressed = true;
            try
            {
                handshakeViewModel.SetDevices(devices, false);
                HandshakeViewModel.DeviceOption deviceOption = handshakeViewModel.Devices.FirstOrDefault(context.MatchesUsbDevice);
                if (deviceOption != null)
                {
                    // If no listed device matches the USB serial, the selection stays as
                    // SetDevices left it.
                    handshakeViewModel.SelectedDevice = deviceOption;
                }
            }
            finally
            {
                isDeviceSelectionSuppressed = false;
            }
            return true;
        }
        catch (Exception ex)
        {
            ShowError(ex, GetLocalizedText(296569417));
            return false;
        }
        finally
        {
            // The refresh indicator is cleared on every path, including failure.
            handshakeViewModel.SetRefreshInFlight(false);
        }
    }

    private async Task SaveExportAsync(SessionExportPackage package, string filePath, SessionExportFormat format, Func<string> titleFactory)
    {
        SessionUploadRequest request = SessionReportBuilder.Build(package, handshakeViewModel.CurrentTimelinePlatform, filePath, handshakeViewModel.SelectedDevice?.DisplayName);
        // An export with no metric keys or no frames is refused with an exception, which callers
        // report through ShowError.
        if (request.MetricKeys.Count == 0 || request.Frames.Count == 0)
        {
            throw new InvalidOperationException(GetLocalizedText(214037604));
        }
        // The upload cannot be cancelled. The file is then written again with the returned upload
        // time, replacing the copy the caller already saved.
        UploadRecord record = await shellTelemetry.UploadSessionAsync(authenticatedSession, request, CancellationToken.None);
        WriteExportFile(filePath, format, package, record.UploadedAt);
        analyticsTracker.TrackEvent(UploadMessages.UploadText25, null, new Dictionary<string, string>
        {
            [ClientInvariantResourceRuntime.Get(1429940528)] = format.ToString()
        }, null);
        // titleFactory is called only here, after a successful upload.
        ShowNotice(titleFactory(), Localizer.Service.Get(286742318));
    }
}
