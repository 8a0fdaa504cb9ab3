/*
 * Connects the main window to devices. It turns a wireless Android device into an IP connection,
 * debounces device-change ticks, fills in missing version data for iOS packages, and resets then
 * reloads the window state when a device is connected. Blocking device and adb calls run on the
 * thread pool through Task.Run, and view-model updates follow each await. The in-flight flags on
 * the handshake view model are raised before each long step and cleared in finally blocks, so
 * failures also clear them. isDeviceSelectionSuppressed is raised around bulk list and selection
 * changes and always reset afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using JsonContexts;
using SessionExport;
using ZalvaRel.Contracts.Devices;
using ZalvaRel.Contracts.Resources;
using static ZalvaRel.Desktop.HandshakeViewModel;

namespace ZalvaRel.Desktop;

public partial class MainWindow : Window
{
	/// <summary>
	/// Returns (connected serial, message). On success the serial is the string returned by Connect
	/// and the message is empty. On a cancelled dialog or a failure the serial is null and the
	/// message is ProductText24 or ProductText22. IP detection runs first, and the manual dialog
	/// appears only when detection throws or yields a blank address.
	/// </summary>
	public async Task<(string, string)> ResolveWirelessDeviceAsync(DeviceOption wirelessDevice)
	{
        string deviceSerial = wirelessDevice.Serial.Trim();
        string deviceIp = null;

        try
        {
            // The package-refresh flag covers only the detection step, and the finally clears it
            // even when detection throws.
            handshakeViewModel.SetPackageRefreshInFlight(true);
            deviceIp = await Task.Run(delegate
            {
                return wirelessAdbService.DetectDeviceIp(deviceSerial);
            });
        }
        catch (Exception ex)
        {
            FileLogger.LogMessage(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1686040113), deviceSerial, ex.GetType().Name, ex.Message));
            // A detection error is logged and treated like "no IP found", so the flow falls
            // through to asking the user.
            deviceIp = null;
        }
        finally
        {
            handshakeViewModel.SetPackageRefreshInFlight(false);
        }

        if (string.IsNullOrWhiteSpace(deviceIp))
        {
            WirelessDeviceIpDialog wirelessDeviceIpDialog = new WirelessDeviceIpDialog();
            wirelessDeviceIpDialog.Owner = this;
            bool? flag = wirelessDeviceIpDialog.ShowDialog();
            // GetValueOrDefault maps a null dialog result to false, so closing the dialog,
            // cancelling it or leaving the IP blank all end the flow with ProductText24.
            if (!flag.GetValueOrDefault() || string.IsNullOrWhiteSpace(wirelessDeviceIpDialog.DeviceIp))
            {
                return (null, ProductMessages.ProductText24);
            }
            deviceIp = wirelessDeviceIpDialog.DeviceIp;
        }

        try
        {
            handshakeViewModel.SetRefreshInFlight(true);
            // The string returned by Connect is the serial used below to find the IP entry in the
            // refreshed device list.
            string text = await Task.Run(delegate
            {
                return wirelessAdbService.Connect(deviceSerial, deviceIp);
            });
            // The device list is read again after connecting, so the merge can include the new IP
            // entry.
            IReadOnlyList<ConnectedDevice> readOnlyList = await Task.Run(GetConnectedDevices);
            // Held while the list is merged and the selection assigned, and reset in finally even
            // if the merge throws, so code checking the flag sees these changes as programmatic.
            isDeviceSelectionSuppressed = true;
            try
            {
                handshakeViewModel.MergeDevicesPreservingExistingUsbOptions(readOnlyList, false);
                DeviceOption selectedDevice = handshakeViewModel.Devices.FirstOrDefault((DeviceOption option) => option.ConnectionKind == ConnectedDeviceConnectionKind.Ip && string.Equals(option.Serial, text, StringComparison.OrdinalIgnoreCase));
                // If no IP option matches the returned serial (case-insensitively), a new Android
                // IP option with the original display name is selected instead. A selection is
                // therefore always made on success.
                handshakeViewModel.SelectedDevice = selectedDevice ?? new DeviceOption(text, wirelessDevice.DisplayName, DevicePlatform.Android, ConnectedDeviceConnectionKind.Ip, false);
            }
            finally
            {
                isDeviceSelectionSuppressed = false;
            }

            return (text, string.Empty);
        }
        catch (Exception ex2)
        {
            // A failure in Connect, the device list read or the merge shows an error and returns
            // ProductText22. The refresh flag is still cleared by the finally.
            ShowError(ex2, GetLocalizedText(377780829));
            return (null, ProductMessages.ProductText22);
        }
        finally
        {
            handshakeViewModel.SetRefreshInFlight(false);
        }
    }

    /// <summary>
    /// Stopping the timer first means one tick handles a burst of change events. If the window is
    /// not loaded or sampling is not entitled, nothing happens. If a refresh is already running,
    /// the timer is restarted so the check repeats one interval later instead of overlapping.
    /// </summary>
    private async void OnDeviceChangeDebounceTick(object sender, EventArgs e)
    {
        deviceChangeTimer.Stop();
        if (!IsLoaded || !handshakeViewModel.HasSamplingEntitlement)
        {
            return;
        }

        if (handshakeViewModel.IsDeviceRefreshInFlight)
        {
            deviceChangeTimer.Start();
            return;
        }

        await RefreshDevicesAsync();
    }

    /// <summary>
    /// Acts only for an iOS device and a known package whose VersionCode is blank. It reads the
    /// installed list and copies Version and VersionCode from the entry whose name matches
    /// (trimmed, case-insensitive). Any exception is swallowed, leaving the option unchanged.
    /// </summary>
    public async Task ApplyInstalledVersionMetadataAsync(string targetPackage)
    {
        DeviceSelection selectedDevice = handshakeViewModel.SelectedDevice?.Selection;
        PackageOption selectedPackage = FindPackageOption(targetPackage);
        if (selectedDevice == null || selectedDevice.Platform != DevicePlatform.Ios || selectedPackage == null || !string.IsNullOrWhiteSpace(selectedPackage.VersionCode))
        {
            return;
        }

        try
        {
            // Each call reads the device's whole package list just to fill in one package.
            IReadOnlyList<InstalledPackage> targetPackages = await Task.Run(() => refreshPackagesUseCase.Execute(selectedDevice));
            InstalledPackage installedMetadata = targetPackages.FirstOrDefault((InstalledPackage candidate) => string.Equals(candidate.PackageName, selectedPackage.PackageName.Trim(), StringComparison.OrdinalIgnoreCase));
            if (installedMetadata == null)
            {
                return;
            }

            selectedPackage.ApplyVersionMetadata(installedMetadata.Version, installedMetadata.VersionCode);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Tears down all state tied to the previous device, then loads device details, reads packages,
    /// merges them into options and publishes them. Each phase's duration is logged. Cancellation
    /// is tracked without a dialog; other errors are tracked and shown.
    /// </summary>
    public async Task ConnectDeviceAsync(string deviceSerial, Guid? analyticsFlowId)
    {
        FileLogger.ClearLog();
        Stopwatch totalStopwatch = Stopwatch.StartNew();
        bool hasPackages = false;
        // flowStage moves from ProductText18 to ProductText20 once details are loaded, so failure
        // events record which phase was reached.
        string flowStage = ProductMessages.ProductText18;
        FileLogger.LogMessage(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1467650167), deviceSerial));
        handshakeViewModel.SetPackageRefreshInFlight(true);
        try
        {
            packageComboBox.IsDropDownOpen = false;
            continuousScreenshotsOn = false;
            handshakeViewModel.ClearRecording();
            // Teardown runs before connectedDeviceSerial changes: pending refresh cancelled,
            // session stopped, admission released, chart flow finished and the store reset.
            deviceRefreshCancellation?.Cancel();
            sessionRunner.StopActiveSession();
            // CancellationToken.None keeps the release from being cut short by any token.
            await activityLog.ReleaseAdmissionAsync(CancellationToken.None);
            FinishChartFlow(ClientInvariantResourceRuntime.Get(1573203127));
            sessionStore.Reset();
            connectedDeviceSerial = deviceSerial;
            CancelPresentationLoad();
            CancelPresentationCapture();
            isDeviceSelectionSuppressed = true;
            try
            {
                // The old device's details and packages are cleared under suppression, so the UI
                // is empty while the new device loads.
                handshakeViewModel.SetConnectedDeviceDetails(null);
                handshakeViewModel.ClearPackageSelection();
                handshakeViewModel.SetPackages(Array.Empty<InstalledPackage>(), false);
                ApplyPackageSearchFilter();
                RefreshSessionView();
            }
            finally
            {
                isDeviceSelectionSuppressed = false;
            }

            // Without a selected device, a selection built only from the serial is used, and its
            // Platform decides the iOS branch.
            DeviceSelection selectedDevice = handshakeViewModel.SelectedDevice?.Selection ?? new DeviceSelection(deviceSerial);
            if (selectedDevice.Platform == DevicePlatform.Ios)
            {
                // The prewarm task is discarded, not awaited, so it runs alongside the details
                // load and its errors are not seen here.
                _ = iosTunnelPrewarmService.Prewarm(selectedDevice.Id);
            }

            // The passed serial is paired with the selected device's platform, so the serial
            // argument wins over the selection's Id.
            ConnectedDeviceDetails connectedDeviceDetails = await Task.Run(() => refreshDeviceDetailsUseCase.Execute(new DeviceSelection(deviceSerial, selectedDevice.Platform)));
            handshakeViewModel.SetConnectedDeviceDetails(connectedDeviceDetails);
            flowStage = ProductMessages.ProductText20;

            Stopwatch packageReadStopwatch = Stopwatch.StartNew();
            IReadOnlyList<InstalledPackage> packages = await Task.Run(() => refreshPackagesUseCase.Execute(new DeviceSelection(deviceSerial, selectedDevice.Platform)));
            packageReadStopwatch.Stop();
            FileLogger.LogMessage(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1316049311), packages.Count, packageReadStopwatch.ElapsedMilliseconds));

            Stopwatch packageMergeStopwatch = Stopwatch.StartNew();
            IReadOnlyList<PackageOption> mergedPackages = await LoadPackageOptionsAsync(deviceSerial, packages);
            packageMergeStopwatch.Stop();
            FileLogger.LogMessage(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1486386770), mergedPackages.Count, packageMergeStopwatch.ElapsedMilliseconds));

            Stopwatch uiUpdateStopwatch = Stopwatch.StartNew();
            isDeviceSelectionSuppressed = true;
            try
            {
                handshakeViewModel.SetPackageOptions(mergedPackages, false);
                ApplyPackageSearchFilter();
            }
            finally
            {
                isDeviceSelectionSuppressed = false;
            }

            uiUpdateStopwatch.Stop();
            // Tracked only when a flow id was passed and still equals deviceFlowId. If
            // deviceFlowId changed while this call ran, nothing is reported.
            if (analyticsFlowId.HasValue && deviceFlowId == analyticsFlowId.Value)
            {
                analyticsTracker.TrackEvent(UploadMessages.UploadText14, analyticsFlowId.Value, new Dictionary<string, string>
                {
                    [SessionMessages.SessionText1] = ProductMessages.ProductText01,
                    [SessionMessages.SessionText6] = mergedPackages.Count.ToString(CultureInfo.InvariantCulture),
                    [ClientInvariantResourceRuntime.Get(1576703780)] = selectedDevice.Platform.ToString()
                });
            }

            FileLogger.LogMessage(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1505613826), uiUpdateStopwatch.ElapsedMilliseconds));
            // Only a non-empty merged list leads to the layout refresh and dropdown focus after
            // the finally.
            hasPackages = mergedPackages.Count > 0;
            totalStopwatch.Stop();
            FileLogger.LogMessage(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1489653842), totalStopwatch.ElapsedMilliseconds));
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as ProductText03 with the reached stage and reason
            // ProductText24, and is only logged, not shown.
            if (analyticsFlowId.HasValue && deviceFlowId == analyticsFlowId.Value)
            {
                analyticsTracker.TrackEvent(UploadMessages.UploadText14, analyticsFlowId.Value, new Dictionary<string, string>
                {
                    [SessionMessages.SessionText1] = ProductMessages.ProductText03,
                    [SessionMessages.SessionText4] = flowStage,
                    [SessionMessages.SessionText5] = ProductMessages.ProductText24
                });
            }

            totalStopwatch.Stop();
            FileLogger.LogMessage(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1619574804), totalStopwatch.ElapsedMilliseconds, deviceSerial));
        }
        catch (Exception ex)
        {
            if (analyticsFlowId.HasValue && deviceFlowId == analyticsFlowId.Value)
            {
                // Other failures use the same outcome but reason ProductText22, and are also shown
                // through ShowError.
                analyticsTracker.TrackEvent(UploadMessages.UploadText14, analyticsFlowId.Value, new Dictionary<string, string>
                {
                    [SessionMessages.SessionText1] = ProductMessages.ProductText03,
                    [SessionMessages.SessionText4] = flowStage,
                    [SessionMessages.SessionText5] = ProductMessages.ProductText22
                });
            }

            totalStopwatch.Stop();
            FileLogger.LogMessage(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1512857312), totalStopwatch.ElapsedMilliseconds, ex.GetType().Name, ex.Message));
            ShowError(ex, GetLocalizedText(433009808));
        }
        finally
        {
            // Runs on every path, including cancellation, so the package-refresh flag never stays
            // set.
            handshakeViewModel.SetPackageRefreshInFlight(false);
        }

        if (hasPackages)
        {
            // Queuing at ContextIdle lets pending layout and rendering of the new package list
            // finish before the combo layout is refreshed and focus moves.
            await Dispatcher.InvokeAsync(RefreshDeviceComboLayout, DispatcherPriority.ContextIdle);
            FocusPackageDropDown();
        }
    }

}
