using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JsonContexts;
using SessionExport;
using ZalvaRel.Application.Sessions;
using ZalvaRel.Contracts.Devices;
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.Desktop;

public partial class MainWindow : Window
{
    // The sampling start for the selected package: entitlement, admission lease, iOS handshake gate and the session
    // start within SessionTimeout; a close requested meanwhile waits for it (SessionCloseCoordinator).
    private async Task AwaitFlowAsync(Guid flowId)
    {
        var device = handshakeViewModel.SelectedDevice?.Selection;
        var package = handshakeViewModel.SelectedPackageOption;
        // A second start while one is in flight is ignored, as is a start with no device or
        // package selected.
        if (device is null || package is null || sessionCloseCoordinator.IsStartInFlight)
        {
            return;
        }

        // Any running session is stopped first, so at most one sampling session exists.
        continuousScreenshotsOn = false;
        if (sessionRunner.HasActiveSession)
        {
            stopSessionUseCase.Execute();
        }

        FinishChartFlow(ClientInvariantResourceRuntime.Get(1573203127));
        var isIos = device.Platform == DevicePlatform.iOS;
        var options = new SessionStartOptions(
            device,
            package.PackageName,
            SamplingSelection: handshakeViewModel.CreateSamplingSelection(),
            TargetProcessName: handshakeViewModel.TargetProcessName);
        // BeginStart is paired with CompleteStart below. Every exception from the start is caught,
        // so the method reaches CompleteStart after the try.
        sessionCloseCoordinator.BeginStart();
        handshakeViewModel.SetStartInFlight(true);
        if (isIos)
        {
            handshakeViewModel.PrepareForIosSamplingHandshake();
        }

        // The timeout covers entitlement, admission, the iOS handshake and the session start
        // together. GetDeviceRefreshCancellation exposes this source while the start runs.
        var cancellation = new CancellationTokenSource(SessionTimeout);
        deviceRefreshCancellation = cancellation;
        // These defaults are what gets tracked when no stage is returned, such as after an
        // unexpected exception.
        var state = ProductMessages.ProductText03;
        var reason = ProductMessages.ProductText22;
        try
        {
            var (stage, _, attempt) = await SamplingStart.RunAsync(
                () => CheckSamplingEntitlementAsync(true),
                activityLog,
                authenticatedSession,
                instanceIdText,
                isIos ? iosSamplingHandshakeGate : null,
                options.SamplingSelection,
                token => startSessionUseCase.Execute(options, token),
                cancellation.Token);
            reason = stage.ToString();
            if (stage == SamplingStartStage.Started)
            {
                state = ProductMessages.ProductText01;
                activeFlowId = flowId;
                activeFlowStartedAt = DateTimeOffset.UtcNow;
            }
            else if (stage == SamplingStartStage.AdmissionRefused)
            {
                // AdmissionRefused has its own fixed notice. NotEntitled shows nothing here.
                ShowNotice(GetLocalizedText(115219308), GetLocalizedText(427524354));
            }
            else if (stage != SamplingStartStage.NotEntitled)
            {
                // Only a failed handshake stops the session here; other failed stages just show
                // the notice.
                if (stage == SamplingStartStage.HandshakeFailed)
                {
                    stopSessionUseCase.Execute();
                }

                // The error text of the attempt wins; the handshake status message is the
                // fallback.
                ShowNotice(GetLocalizedText(115219308), attempt?.Result.ErrorText ?? handshakeViewModel.SamplingStartStatusMessage);
            }
        }
        catch (OperationCanceledException)
        {
            stopSessionUseCase.Execute();
            reason = ProductMessages.ProductText24;
        }
        catch (Exception exception)
        {
            stopSessionUseCase.Execute();
            ShowError(exception, GetLocalizedText(115219308));
        }
        finally
        {
            // The field is cleared before Dispose, so GetDeviceRefreshCancellation never hands out
            // a disposed source.
            deviceRefreshCancellation = null;
            cancellation.Dispose();
            handshakeViewModel.SetStartInFlight(false);
        }

        TrackFlowState(flowId, device.Platform.ToString(), state, reason);
        // CompleteStart reports whether a close was requested during the start. That close is done
        // only now, after the view shows the final state.
        var closeNow = sessionCloseCoordinator.CompleteStart();
        RefreshSessionView();
        if (closeNow)
        {
            Close();
        }
    }

    // Metered plans: the first samples start the quota through the admission heartbeat; its answer may stop sampling.
    private async Task ReloadSamplesAsync()
    {
        try
        {
            await activityLog.ActivateQuotaAsync(CancellationToken.None);
        }
        catch (Exception exception)
        {
            FileLogger.LogMessage(exception.Message);
        }
    }

    private IReadOnlyList<HandshakeViewModel.PackageOption> BuildPackageOptions(IReadOnlyList<HandshakeViewModel.PackageOption> packageOptions)
    {
        // Returns only the options that still need a presentation lookup.
        return packageOptions.Where(NeedsPresentationResolution).ToArray();
    }

    private static IReadOnlyList<HandshakeViewModel.PackageOption> ApplyPresentations(
        IReadOnlyList<HandshakeViewModel.PackageOption> options,
        IReadOnlyDictionary<string, PackageInfoCache.PackageInfo> presentations)
    {
        // Options are updated in place and the same list is returned. Options without an entry
        // stay unchanged.
        foreach (var option in options)
        {
            if (presentations.TryGetValue(option.PackageName, out var presentation))
            {
                ApplyPackageInfo(option, presentation);
            }
        }

        return options;
    }

    private static void ApplyPackageInfo(HandshakeViewModel.PackageOption option, PackageInfoCache.PackageInfo presentation)
    {
        ImageSource? icon = null;
        // With null or empty icon bytes, the option gets no image but still gets its name and
        // version.
        if (presentation.IconPngBytes is { Length: > 0 } iconBytes)
        {
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad decodes the whole stream during EndInit, so the MemoryStream is not read
                // later. Freeze lets the image be used from other threads.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = new MemoryStream(iconBytes, writable: false);
                bitmap.EndInit();
                bitmap.Freeze();
                icon = bitmap;
            }
            catch (Exception exception) when (exception is NotSupportedException or FileFormatException)
            {
            }
        }

        option.ApplyPresentation(presentation.DisplayName, icon, presentation.IconPngBytes, presentation.Version);
        option.ApplyVersionMetadata(presentation.Version, presentation.VersionCode);
    }

    private sealed class PackageConnectContext
    {
        public MainWindow Owner = null!;
        public CancellationTokenSource cancellationSource = null!;
        public string deviceSerial = string.Empty;
        public HandshakeViewModel.PackageOption option = null!;
        public PackageInfoCache.PackageInfo? presentation;

        public void ApplyPresentationIfCurrent()
        {
            // Applies the result only if no newer capture has replaced this context's cancellation
            // source; stale results are dropped.
            if (presentation is not null && ReferenceEquals(Owner.presentationCaptureCancellation, cancellationSource))
            {
                ApplyPackageInfo(option, presentation);
            }
        }
    }

    private sealed class DeviceRefreshContext
    {
        public MainWindow Owner = null!;
        public string usbSerial = string.Empty;
        public string? wirelessSerial;

        /// <summary>
        /// wirelessSerial must be set before this is called.
        /// </summary>
        public void SwitchToUsbMode() => Owner.wirelessAdbService.SwitchToUsb(wirelessSerial!);

        public IReadOnlyList<ConnectedDevice> ListConnectedDevices() => Owner.refreshDevicesUseCase.Execute();

        /// <summary>
        /// The serial must match exactly (ordinal), and only USB entries count.
        /// </summary>
        public bool MatchesUsbDevice(HandshakeViewModel.DeviceOption option) =>
            option.ConnectionKind == ConnectedDeviceConnectionKind.Usb
            && string.Equals(option.Serial, usbSerial, StringComparison.Ordinal);
    }
}
