/*
 * Resolves display info for a device's installed packages, refreshes the device and package lists,
 * loads sub-processes for a chosen package, and checks the sampling entitlement. Device and
 * package reads run on the thread pool through Task.Run or the capture service. Each refresh
 * captures the selected device first and drops its result if that selection has changed by the
 * time it returns. Programmatic SetDevices and SetPackages calls are wrapped in
 * isDeviceSelectionSuppressed, which is always cleared in a finally block. The isReconnectPending
 * flag and the dropDownToken counter stop overlapping package refreshes and keep stale detail
 * responses from being applied.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;
using JsonContexts;
using SessionExport;
using ZalvaRel.Application.Sessions;
using ZalvaRel.Contracts.Devices;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.Contracts.Sessions;
using Point = System.Windows.Point;
using Clipboard = System.Windows.Clipboard;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;
using ListViewItem = System.Windows.Controls.ListViewItem;
using SelectionChangedEventHandler = System.Windows.Controls.SelectionChangedEventHandler;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using CheckBox = System.Windows.Controls.CheckBox;
using MessageBox = System.Windows.MessageBox;
using ColorConverter = System.Windows.Media.ColorConverter;

namespace ZalvaRel.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds a fresh ordinal-keyed map from package name to resolved info and logs how many names
    /// were requested against how many resolved.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, PackageInfoCache.PackageInfo>> LoadPackagePresentationsAsync(
        string? deviceSerial,
        IReadOnlyList<HandshakeViewModel.PackageOption> packageOptions,
        CancellationToken cancellationToken = default)
    {
        // An empty dictionary is returned instead of null, so callers can look up keys without
        // checking first.
        if (this.captureService is null || packageOptions.Count == 0)
        {
            return new Dictionary<string, PackageInfoCache.PackageInfo>(StringComparer.Ordinal);
        }

        var packageNamesToResolve = this.BuildPackageOptions(packageOptions);
        var result = new Dictionary<string, PackageInfoCache.PackageInfo>(StringComparer.Ordinal);
        // The result is filled in place, so a failed lookup inside still returns the empty map
        // rather than throwing.
        await this.ApplyPackagePresentationsAsync(deviceSerial, packageNamesToResolve, result, cancellationToken);
        FileLogger.LogMessage(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1421948188), packageNamesToResolve.Count, result.Count));
        return result;
    }

    /// <summary>
    /// Merges resolved package info into a dictionary supplied by the caller, keyed by PackageName.
    /// </summary>
    private async Task ApplyPackagePresentationsAsync(
        string? deviceSerial,
        IReadOnlyList<HandshakeViewModel.PackageOption> packageOptions,
        IDictionary<string, PackageInfoCache.PackageInfo> presentations,
        CancellationToken cancellationToken)
    {
        if (this.captureService is null || packageOptions.Count == 0)
        {
            return;
        }

        var packageNames = packageOptions.Select(option => option.PackageName).ToArray();
        var stopwatch = Stopwatch.StartNew();
        FileLogger.LogMessage(string.Format(
            CultureInfo.CurrentCulture,
            ClientInvariantResourceRuntime.Get(1631795839),
            packageNames.Length,
            packageNames.FirstOrDefault() ?? global::App.Resources.StringTable.ResourceString377()));

        IReadOnlyDictionary<string, PackageInfoCache.PackageInfo> resolved;
        try
        {
            // Because of ConfigureAwait(false), the rest of this method may run on a thread-pool
            // thread, and it touches only the logger and the given dictionary.
            resolved = await this.captureService.GetPackageInfos(deviceSerial, packageNames, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            // A failed name/icon lookup leaves the list with the apps it has.
            FileLogger.LogMessage(exception.Message);
            return;
        }

        // The elapsed time covers only the GetPackageInfos call and is logged with the requested
        // and resolved counts.
        stopwatch.Stop();
        FileLogger.LogMessage(string.Format(
            CultureInfo.CurrentCulture,
            ClientInvariantResourceRuntime.Get(1302200093),
            packageNames.Length,
            resolved.Count,
            stopwatch.ElapsedMilliseconds));

        // A cancellation that arrives after the lookup completes throws here, so the dictionary is
        // never half-updated by a cancelled call.
        cancellationToken.ThrowIfCancellationRequested();
        foreach (var presentation in resolved.Values)
        {
            // The indexer overwrites, so for a duplicate package name the last resolved entry
            // wins.
            presentations[presentation.PackageName] = presentation;
        }
    }

    /// <summary>
    /// The search box is looked up once by name in the combo box template and then cached.
    /// Selecting all of its text lets typing replace the previous filter, and the package list is
    /// refreshed after the filter is applied.
    /// </summary>
    private async void OnPackageDropDownOpened(object sender, EventArgs e)
    {
        if (this.packageSearchBox is null)
        {
            // The as cast yields null when the named part is missing, and the null-conditional
            // calls below then do nothing.
            this.packageSearchBox = this.packageComboBox.Template.FindName(ClientInvariantResourceRuntime.Get(1564351598), this.packageComboBox) as TextBox;
        }

        this.ApplyPackageSearchFilter();
        this.packageSearchBox?.Focus();
        this.packageSearchBox?.SelectAll();
        await this.RefreshPackagesAsync();
    }

    /// <summary>
    /// Silent background refresh: failures are swallowed, and the selection and the old option list
    /// are captured before the await so they can be compared afterwards.
    /// </summary>
    private async Task RefreshDevicesAsync()
    {
        var selection = this.handshakeViewModel.SelectedDevice?.Selection;
        var previousOptions = this.handshakeViewModel.Devices.ToArray();
        var refreshedSuccessfully = false;

        this.handshakeViewModel.SetRefreshInFlight(true);
        try
        {
            // The await has no ConfigureAwait, so the view-model updates below resume on the UI
            // thread.
            var devices = await Task.Run(this.GetConnectedDevices);
            this.isDeviceSelectionSuppressed = true;
            try
            {
                this.handshakeViewModel.SetDevices(devices, false);
            }
            finally
            {
                this.isDeviceSelectionSuppressed = false;
            }

            // State is cleared only when a device was selected before and SetDevices left a
            // different one selected. With no prior selection, nothing is cleared.
            if (selection is not null && this.handshakeViewModel.SelectedDevice?.Selection != selection)
            {
                this.connectedDeviceSerial = null;
                this.CancelPresentationLoad();
                this.CancelPresentationCapture();
                this.handshakeViewModel.SetConnectedDeviceDetails(null);
                this.handshakeViewModel.SetPackages(Array.Empty<InstalledPackage>(), false);
                this.ApplyPackageSearchFilter();
            }

            // The drop-down reopens only when the new list is equivalent to the previous one and
            // is non-empty.
            refreshedSuccessfully = AreDeviceListsEquivalent(previousOptions, this.handshakeViewModel.Devices)
                && this.handshakeViewModel.Devices.Count > 0;
        }
        catch (Exception)
        {
            // Background refresh failures are ignored.
        }
        finally
        {
            this.handshakeViewModel.SetRefreshInFlight(false);
        }

        // IsLoaded is checked so the drop-down is not opened on a window that is not loaded.
        if (refreshedSuccessfully && this.IsLoaded)
        {
            this.deviceComboBox.IsDropDownOpen = true;
        }
    }

    /// <summary>
    /// User-driven reload. Unlike RefreshDevicesAsync, it uses ReadConnectedDevices, always clears
    /// device details and packages whatever the selection, records analytics, and shows errors.
    /// </summary>
    private async Task ReloadDevicesAsync()
    {
        this.handshakeViewModel.SetRefreshInFlight(true);
        try
        {
            var devices = await Task.Run(this.ReadConnectedDevices);
            this.isDeviceSelectionSuppressed = true;
            try
            {
                this.handshakeViewModel.SetDevices(devices, false);
                this.CancelPresentationLoad();
                this.CancelPresentationCapture();
                this.handshakeViewModel.SetConnectedDeviceDetails(null);
                this.handshakeViewModel.SetPackages(Array.Empty<InstalledPackage>(), false);
                this.ApplyPackageSearchFilter();
            }
            finally
            {
                this.isDeviceSelectionSuppressed = false;
            }

            // The device count is formatted with the invariant culture, so the analytics value
            // does not depend on the user's locale.
            this.analyticsTracker.TrackEvent(UploadMessages.UploadText12, null, new Dictionary<string, string>
            {
                [SessionMessages.SessionText1] = ProductMessages.ProductText01,
                [ClientInvariantResourceRuntime.Get(1467432446)] = devices.Count.ToString(CultureInfo.InvariantCulture)
            }, null);

            // The list opens whenever at least one device was found, with no check against the
            // previous list.
            this.deviceComboBox.IsDropDownOpen = this.handshakeViewModel.Devices.Count > 0;
        }
        catch (Exception exception)
        {
            // The failure event is tracked before the error is shown.
            this.analyticsTracker.TrackEvent(UploadMessages.UploadText12, null, new Dictionary<string, string>
            {
                [SessionMessages.SessionText1] = ProductMessages.ProductText03,
                [SessionMessages.SessionText5] = ProductMessages.ProductText22
            }, null);
            this.ShowError(exception, GetLocalizedText(233676067));
        }
        finally
        {
            this.handshakeViewModel.SetRefreshInFlight(false);
        }
    }

    /// <summary>
    /// Only Android devices have packages fetched. isReconnectPending makes a call that arrives
    /// mid-refresh return at once instead of queueing.
    /// </summary>
    private async Task RefreshPackagesAsync()
    {
        var selectedDevice = this.handshakeViewModel.SelectedDevice?.Selection;
        if (this.isReconnectPending || selectedDevice is null || selectedDevice.Platform != DevicePlatform.Android)
        {
            return;
        }

        this.isReconnectPending = true;
        try
        {
            var packages = await Task.Run<IReadOnlyList<InstalledPackage>>(() => selectedDevice is null
                ? Array.Empty<InstalledPackage>()
                : this.refreshPackagesUseCase.Execute(selectedDevice));

            // The fetched list is discarded if another device was selected during the await. The
            // finally block still resets the pending flag.
            if (this.handshakeViewModel.SelectedDevice?.Selection != selectedDevice)
            {
                return;
            }

            this.isDeviceSelectionSuppressed = true;
            try
            {
                this.handshakeViewModel.SetPackages(packages, false);
                this.ApplyPackageSearchFilter();
            }
            finally
            {
                this.isDeviceSelectionSuppressed = false;
            }
        }
        catch (Exception exception)
        {
            // Failures are only logged, and the current package list is left as it was.
            FileLogger.LogMessage(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1367191119), exception.GetType().Name, exception.Message));
        }
        finally
        {
            this.isReconnectPending = false;
        }
    }

    /// <summary>
    /// Each call takes a new dropDownToken id. After the await, the id, package and selection are
    /// checked with IsDropDownSelectionCurrent, and the result is applied only if that check
    /// passes.
    /// </summary>
    private async Task LoadPackageDetailsAsync(HandshakeViewModel.PackageOption package)
    {
        var selection = this.handshakeViewModel.SelectedDevice?.Selection;
        if (selection is null)
        {
            this.ShowSubProcessDropDown(package, false);
            return;
        }

        this.isRetryInProgress = true;
        var detailRequestId = ++this.dropDownToken;
        try
        {
            var packages = await Task.Run(() => this.refreshPackagesUseCase.Execute(selection));
            if (!this.IsDropDownSelectionCurrent(detailRequestId, package, selection))
            {
                return;
            }

            // Names are matched ordinally. If the package is no longer installed, its
            // sub-processes are replaced with an empty list.
            var installedPackage = packages.FirstOrDefault(candidate => string.Equals(candidate.PackageName, package.PackageName, StringComparison.Ordinal));
            package.RefreshSubProcesses(installedPackage?.SubProcesses ?? Array.Empty<InstalledProcess>());
            this.PopulateSubProcessList(package);
        }
        catch (Exception exception)
        {
            FileLogger.LogMessage(string.Format(
                CultureInfo.CurrentCulture,
                ClientInvariantResourceRuntime.Get(1539263778),
                package.PackageName,
                exception.GetType().Name,
                exception.Message));
            if (this.IsDropDownSelectionCurrent(detailRequestId, package, selection))
            {
                this.ShowSubProcessDropDown(package, false);
            }
        }
        finally
        {
            // Only the newest request clears isRetryInProgress. For example, if request 2 finishes
            // after request 3 has started, the token is 3, so the flag stays set until request 3
            // ends.
            if (detailRequestId == this.dropDownToken)
            {
                this.isRetryInProgress = false;
            }
        }
    }

    /// <summary>
    /// Returns whether an active entitlement exists. The plan and the view model are updated either
    /// way, and device state is reset when there is none.
    /// </summary>
    private async Task<bool> CheckSamplingEntitlementAsync(bool showMessageWhenUnavailable)
    {
        try
        {
            // CancellationToken.None means this quota query cannot be cancelled from here.
            var entitlement = await this.diagnosticsLog.GetQuotaSummaryAsync(this.authenticatedSession, CancellationToken.None);
            var unavailableReasonText = DescribeEntitlement(entitlement);
            var hasEntitlement = entitlement.ActiveEntitlement is not null;
            this.recordingTracker.SetPlan(entitlement.ActiveEntitlement?.Kind);
            this.handshakeViewModel.SetSamplingEntitlement(hasEntitlement, unavailableReasonText);
            if (!hasEntitlement)
            {
                this.ResetDeviceState();
                if (showMessageWhenUnavailable)
                {
                    this.ShowNotice(GetLocalizedText(365767403), unavailableReasonText);
                }
            }

            return hasEntitlement;
        }
        catch (Exception exception)
        {
            // Any failure is treated as no entitlement: the plan is cleared and the notice adds
            // the exception message to the localized text.
            var message = Localizer.Service.Get(380099835);
            this.recordingTracker.SetPlan(null);
            this.handshakeViewModel.SetSamplingEntitlement(false, message);
            this.ResetDeviceState();
            if (showMessageWhenUnavailable)
            {
                this.ShowNotice(GetLocalizedText(252878711), message + Environment.NewLine + exception.Message);
            }

            return false;
        }
    }
}
