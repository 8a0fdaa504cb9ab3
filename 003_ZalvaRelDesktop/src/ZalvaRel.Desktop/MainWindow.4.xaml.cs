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
using ZalvaRel.Contracts.Client.Features.DeviceInitialization;
using ZalvaRel.Contracts.Client.Features.GoogleDynamicAnalysis.Execution;
using ZalvaRel.Contracts.Client.Features.GoogleDynamicAnalysis.Licensing;
using ZalvaRel.Contracts.Client.Features.GoogleDynamicAnalysis.Shared;
using ZalvaRel.Contracts.Client.Features.LanternAnalysis.Execution;
using ZalvaRel.Contracts.Client.PerformanceAnalysis.Entitlements;
using ZalvaRel.Contracts.Client.Updates;
using ZalvaRel.Contracts.Maintenance;
using ZalvaRel.Contracts.Devices;
using ZalvaRel.Contracts.Licensing;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.Infrastructure.Sessions;
using static ZalvaRel.Desktop.HandshakeViewModel;

namespace ZalvaRel.Desktop;

public partial class MainWindow : Window
{
	public async Task<(string, string)> ResolveWirelessDeviceAsync(DeviceOption wirelessDevice)
	{
        string deviceSerial = wirelessDevice.Serial.Trim();
        string deviceIp = null;

        try
        {
            handshakeViewModel.SetPackageRefreshInFlight(isInFlight: true);
            deviceIp = await Task.Run(delegate
            {
                EnsureAndroidDebugBridgeRuntimeAvailable();
                return androidDebugBridgeDeviceService.Value.GetDeviceIpAddress(deviceSerial);
            });
        }
        catch (Exception ex)
        {
            FileLogger.LogMessage(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1686040113), deviceSerial, ex.GetType().Name, ex.Message));
            deviceIp = null;
        }
        finally
        {
            handshakeViewModel.SetPackageRefreshInFlight(isInFlight: false);
        }

        if (string.IsNullOrWhiteSpace(deviceIp))
        {
            WirelessDeviceIpDialog wirelessDeviceIpDialog = new WirelessDeviceIpDialog();
            wirelessDeviceIpDialog.Owner = this;
            bool? flag = wirelessDeviceIpDialog.ShowDialog();
            if (!flag.GetValueOrDefault() || string.IsNullOrWhiteSpace(wirelessDeviceIpDialog.DeviceIp))
            {
                return (null, ProductMessages.ProductText24);
            }
            deviceIp = wirelessDeviceIpDialog.DeviceIp;
        }

        try
        {
            handshakeViewModel.SetRefreshInFlight(isInFlight: true);
            string text = await Task.Run(delegate
            {
                EnsureAndroidDebugBridgeRuntimeAvailable();
                return androidDebugBridgeDeviceService.Value.EnableWirelessTcpIp(deviceSerial, deviceIp);
            });
            IReadOnlyList<ConnectedDevice> readOnlyList = await Task.Run(async () => await vk.A(DeviceSelectionRules.BA, CancellationToken.None));
            isDeviceSelectionSuppressed = true;
            try
            {
                handshakeViewModel.MergeDevicesPreservingExistingUsbOptions(readOnlyList, preserveSelection: false);
                DeviceOption selectedDevice = handshakeViewModel.Devices.FirstOrDefault((DeviceOption option) => option.Selection.WithPreferredDevice(backend: false, endpoint: text).Kind == ConnectedDeviceConnectionKind.Ip && string.Equals(option.Selection.PayloadIdentifier, text, StringComparison.OrdinalIgnoreCase));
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
            ShowError(ex2, GetLocalizedText(377780829));
            return (null, ProductMessages.ProductText22);
        }
        finally
        {
            handshakeViewModel.SetRefreshInFlight(isInFlight: false);
        }
    }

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

        await RefreshStartupStateAsync();
    }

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
            IReadOnlyList<InstalledPackage> targetPackages = await Task.Run(async () => await vk.j(selectedDevice, DefaultXcodeDevicechainDevicePaths, CancellationToken.None));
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

    private async Task HandleTargetPackageAsync(string targetPackage)
    {
        PackageOption selectedPackage = FindPackageOption(targetPackage);
        DeviceSelection selectedDevice = handshakeViewModel.SelectedDevice?.Selection ?? new DeviceSelection(handshakeViewModel.DeviceSerial.Trim());
        if (selectedPackage == null || captureService == null || string.IsNullOrWhiteSpace(connectedDeviceSerial) || !DeviceSelectionRules.IsDefaultPlatform(selectedDevice) || !NeedsPresentationResolution(selectedPackage))
        {
            return;
        }

        try
        {
            PackageInfoCache.PackageInfo presentation = await captureService.GetPackageInfo(connectedDeviceSerial, selectedPackage.PackageName, CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false);
            await Dispatcher.InvokeAsync(delegate
            {
                OverallPresentation = presentation;
                wZ.A(presentation);
                if (handshakeViewModel.IsPackageRefreshInFlight)
                {
                    UpdateViewportVerificationWarningLayout();
                    return;
                }

                SetState(HandshakeState.AuthorizationReview, ClientInvariantResourceRuntime.Get("MJCHxI3o"));
            });
        }
        catch
        {
        }
    }

    public async Task ConnectDeviceAsync(string deviceSerial, Guid? analyticsFlowId)
    {
        FileLogger.ClearLog();
        Stopwatch totalStopwatch = Stopwatch.StartNew();
        bool hasPackages = false;
        string flowStage = ProductMessages.ProductText18;
        FileLogger.LogMessage(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1467650167), deviceSerial));
        handshakeViewModel.SetPackageRefreshInFlight(isInFlight: true);
        try
        {
            packageComboBox.IsDropDownOpen = false;
            continuousScreenshotsOn = false;
            handshakeViewModel.ClearRecording();
            deviceRefreshCancellation?.Cancel();
            sessionRunner.StopActiveSession();
            await activityLog.a(CancellationToken.None);
            FinishChartFlow(ClientInvariantResourceRuntime.Get(1573203127));
            sessionStore.Reset();
            connectedDeviceSerial = deviceSerial;
            CancelPresentationLoad();
            CancelPresentationCapture();
            isDeviceSelectionSuppressed = true;
            try
            {
                handshakeViewModel.SetConnectedDeviceDetails(null);
                handshakeViewModel.ClearPackageSelection();
                handshakeViewModel.SetPackages(Array.Empty<InstalledPackage>(), preserveSelection: false);
                ApplyPackageSearchFilter();
                RefreshSessionView();
            }
            finally
            {
                isDeviceSelectionSuppressed = false;
            }

            DeviceSelection selectedDevice = handshakeViewModel.SelectedDevice?.Selection ?? new DeviceSelection(deviceSerial);
            if (selectedDevice.Platform == DevicePlatform.Ios)
            {
                iosTunnelPrewarmService.A(selectedDevice.Id);
            }

            ConnectedDeviceDetails connectedDeviceDetails = await Task.Run(() => vo.A(selectedDevice.Platform == DevicePlatform.Android ? ResolveAdbExecutablePath() : null, selectedDevice.Platform, deviceSerial));
            handshakeViewModel.SetConnectedDeviceDetails(connectedDeviceDetails);
            flowStage = ProductMessages.ProductText20;

            Stopwatch packageReadStopwatch = Stopwatch.StartNew();
            IReadOnlyList<InstalledPackage> packages = await Task.Run(async () => await vk.j(new DeviceSelection(deviceSerial, selectedDevice.Platform), DefaultXcodeDevicechainDevicePaths, CancellationToken.None));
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
                handshakeViewModel.SetPackageOptions(mergedPackages, preserveSelection: false);
                ApplyPackageSearchFilter();
            }
            finally
            {
                isDeviceSelectionSuppressed = false;
            }

            uiUpdateStopwatch.Stop();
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
            hasPackages = mergedPackages.Count > 0;
            totalStopwatch.Stop();
            FileLogger.LogMessage(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1489653842), totalStopwatch.ElapsedMilliseconds));
        }
        catch (OperationCanceledException)
        {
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
            handshakeViewModel.SetPackageRefreshInFlight(isInFlight: false);
        }

        if (hasPackages)
        {
            await Dispatcher.InvokeAsync(RefreshDeviceComboLayout, DispatcherPriority.ContextIdle);
            FocusPackageDropDown();
        }
    }

    private async Task ApplyPackagePresentationsAsync(string deviceSerial, IReadOnlyList<PackageOption> packageOptions, IDictionary<string, PackageInfoCache.PackageInfo> presentations, CancellationToken cancellationToken)
    {
        if (presentations.Count > 0)
        {
            return;
        }

        string[] bundleIdentifiers = packageOptions.Select((PackageOption candidate) => candidate.PackageName).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        _ = Stopwatch.StartNew();
        try
        {
            IReadOnlyDictionary<string, PackageInfoCache.PackageInfo> readOnlyDictionary = await captureService.GetPackageInfos(deviceSerial, bundleIdentifiers, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            foreach (KeyValuePair<string, PackageInfoCache.PackageInfo> item in readOnlyDictionary)
            {
                presentations[item.Key] = item.Value;
            }
        }
        catch
        {
        }
    }
}
