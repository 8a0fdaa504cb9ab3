/*
 * Handles the main window's button, menu and window-lifetime actions: stopping sessions, logging
 * out, screenshots, scene naming, saving and loading session packages, and closing. Two analytics
 * flows run side by side. The device flow is keyed by deviceFlowId; BeginDeviceFlow starts it, and
 * EndDeviceFlow or TrackDeviceFlowResult ends it. The chart flow is keyed by activeFlowId;
 * Telemetry reports its milestones and FinishChartFlow closes it. RefreshSessionView is the common
 * step after a session changes, and it closes the chart flow once no session is active or
 * starting. Handlers that change the view model's device or package state set
 * isDeviceSelectionSuppressed around the change and reset it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZalvaRel.Contracts.Devices;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.Infrastructure.Auth;
using App.Resources;
using JsonContexts;
using SessionExport;

namespace ZalvaRel.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Looks up six named parts of the package combo box template and returns true only when every
    /// one is found. Each out parameter is assigned even on failure and may be null, so callers
    /// must check the result before using any of them.
    /// </summary>
    private bool TryFindSaveMenuElements(out FrameworkElement? container, out TextBlock? title, out StackPanel? items, out ScrollViewer? scrollViewer, out FrameworkElement? divider, out Button? closeButton)
    {
        container = packageComboBox.Template.FindName(ClientInvariantResourceRuntime.Get(1428053070), packageComboBox) as FrameworkElement;
        title = packageComboBox.Template.FindName(ClientInvariantResourceRuntime.Get(1659593713), packageComboBox) as TextBlock;
        items = packageComboBox.Template.FindName(ClientInvariantResourceRuntime.Get(1638120126), packageComboBox) as StackPanel;
        scrollViewer = packageComboBox.Template.FindName(ClientInvariantResourceRuntime.Get(1475093092), packageComboBox) as ScrollViewer;
        divider = packageComboBox.Template.FindName(ClientInvariantResourceRuntime.Get(1583502635), packageComboBox) as FrameworkElement;
        closeButton = packageComboBox.Template.FindName(ClientInvariantResourceRuntime.Get(1694598802), packageComboBox) as Button;
        return container is not null
            && title is not null
            && items is not null
            && scrollViewer is not null
            && divider is not null
            && closeButton is not null;
    }

    private void CloseSubProcessMenuButton_Click(object sender, RoutedEventArgs e)
    {
        ClearPendingPackage();
    }

    /// <summary>
    /// Increments dropDownToken first, so code holding an earlier value of it sees a change. Then
    /// it clears the retry flag and the opened option, hides the container and empties the item
    /// panel. The template lookups are pattern-matched, so a missing element is skipped instead of
    /// throwing. This also runs whenever the package drop-down closes.
    /// </summary>
    private void ClearPendingPackage()
    {
        dropDownToken++;
        isRetryInProgress = false;
        openedPackageOption = null;

        if (packageComboBox.Template.FindName(ClientInvariantResourceRuntime.Get(1428053070), packageComboBox) is FrameworkElement container)
        {
            container.Visibility = Visibility.Collapsed;
        }

        if (packageComboBox.Template.FindName(ClientInvariantResourceRuntime.Get(1638120126), packageComboBox) is StackPanel items)
        {
            items.Children.Clear();
        }
    }

    /// <summary>
    /// Returns the current device flow id, starting a new flow with BeginDeviceFlow when none
    /// exists or the current one was already handed out. For example, the first call with no flow
    /// creates A, returns A and sets the refresh flag; the next call sees the flag and creates a
    /// fresh flow B.
    /// </summary>
    private Guid GetDeviceFlowId()
    {
        if (deviceFlowId is null || deviceFlowNeedsRefresh)
        {
            BeginDeviceFlow(true);
        }

        // The null-forgiving operator holds because BeginDeviceFlow has just assigned deviceFlowId
        // whenever it was null.
        var flowId = deviceFlowId!.Value;
        // When no device is selected, the platform falls back to the enum default, so the event
        // still carries a platform value.
        var platform = handshakeViewModel.SelectedDevice?.Selection.Platform ?? default(DevicePlatform);
        analyticsTracker.TrackEvent(
            UploadMessages.UploadText15,
            flowId,
            new Dictionary<string, string>
            {
                [ClientInvariantResourceRuntime.Get(1576703780)] = platform.ToString()
            },
            null);
        // Set after tracking, so each id is returned once; the next call starts a new flow unless
        // BeginDeviceFlow runs in between and clears the flag.
        deviceFlowNeedsRefresh = true;
        return flowId;
    }

    /// <summary>
    /// Replaces any current flow with a new id, clears the refresh flag and tracks a start event.
    /// The package-count event is sent only when reportPackageCount is true and at least one
    /// package option exists. The count is written with the invariant culture, so 12 is always sent
    /// as "12" whatever the user's locale.
    /// </summary>
    private Guid BeginDeviceFlow(bool reportPackageCount)
    {
        var flowId = Guid.NewGuid();
        deviceFlowId = flowId;
        deviceFlowNeedsRefresh = false;
        var platform = handshakeViewModel.SelectedDevice?.Selection.Platform ?? default(DevicePlatform);
        analyticsTracker.TrackEvent(
            UploadMessages.UploadText13,
            flowId,
            new Dictionary<string, string>
            {
                [ClientInvariantResourceRuntime.Get(1576703780)] = platform.ToString()
            },
            null);

        if (reportPackageCount && handshakeViewModel.PackageOptions.Count > 0)
        {
            analyticsTracker.TrackEvent(
                UploadMessages.UploadText14,
                flowId,
                new Dictionary<string, string>
                {
                    [SessionMessages.SessionText1] = ProductMessages.ProductText01,
                    [SessionMessages.SessionText6] = handshakeViewModel.PackageOptions.Count.ToString(CultureInfo.InvariantCulture),
                    [ClientInvariantResourceRuntime.Get(1576703780)] = platform.ToString()
                },
                null);
        }

        return flowId;
    }

    /// <summary>
    /// Ends the flow only when the given id is still the current one, so a stale id from a replaced
    /// flow leaves the newer flow untouched.
    /// </summary>
    private void EndDeviceFlow(Guid flowId)
    {
        if (deviceFlowId != flowId)
        {
            return;
        }

        deviceFlowId = null;
        deviceFlowNeedsRefresh = false;
    }

    /// <summary>
    /// Sends the given platform, state and reason under flowId without checking that the id is
    /// still the current device flow.
    /// </summary>
    private void TrackFlowState(Guid flowId, string platform, string state, string reason)
    {
        analyticsTracker.TrackEvent(
            UploadMessages.UploadText22,
            flowId,
            new Dictionary<string, string>
            {
                [ClientInvariantResourceRuntime.Get(1576703780)] = platform,
                [ClientInvariantResourceRuntime.Get(1332521199)] = state,
                [SessionMessages.SessionText5] = reason
            },
            null);
    }

    /// <summary>
    /// The order matters: the session is stopped and admission released before the chart flow is
    /// finished and the view refreshed. That way, RefreshSessionView already sees no active
    /// session.
    /// </summary>
    private async void StopSessionButton_Click(object sender, RoutedEventArgs e)
    {
        continuousScreenshotsOn = false;
        stopSessionUseCase.Execute();
        await activityLog.ReleaseAdmissionAsync(CancellationToken.None);
        FinishChartFlow(ClientInvariantResourceRuntime.Get(1573203127));
        RefreshSessionView();
        isDeviceSelectionSuppressed = true;
        try
        {
            // Selection is cleared while suppression is set; the finally block resets the flag
            // even if the clear throws.
            handshakeViewModel.ClearPackageSelection();
        }
        finally
        {
            isDeviceSelectionSuppressed = false;
        }
    }

    /// <summary>
    /// Logout is refused while a session start is in flight. With an active session, it needs
    /// confirmation, stops the session, and gives up if the session is still active afterwards.
    /// Only then does it run the hosted logout steps. Any exception is logged with its type and
    /// message and shown, and the window stays open.
    /// </summary>
    private async void LogoutButton_Click(object sender, RoutedEventArgs e)
    {
        AppendToLog(ClientInvariantResourceRuntime.Get(1413634689));
        if (sessionCloseCoordinator.IsStartInFlight)
        {
            AppendToLog(ClientInvariantResourceRuntime.Get(1369715645));
            System.Windows.MessageBox.Show(
                this,
                GetLocalizedText(445374891),
                GetLocalizedText(560852015),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        if (sessionRunner.HasActiveSession)
        {
            AppendToLog(ClientInvariantResourceRuntime.Get(1559807403));
            var confirm = System.Windows.MessageBox.Show(
                this,
                GetLocalizedText(114162323),
                GetLocalizedText(560852015),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes)
            {
                AppendToLog(ClientInvariantResourceRuntime.Get(1597651015));
                return;
            }

            continuousScreenshotsOn = false;
            stopSessionUseCase.Execute();
            await activityLog.ReleaseAdmissionAsync(CancellationToken.None);
            FinishChartFlow(ClientInvariantResourceRuntime.Get(1573203127));
            RefreshSessionView();
            // Re-checks after stopping; if the session did not end, logout is abandoned with a
            // warning instead of signing out under a live session.
            if (sessionRunner.HasActiveSession)
            {
                AppendToLog(ClientInvariantResourceRuntime.Get(1420936757));
                System.Windows.MessageBox.Show(
                    this,
                    GetLocalizedText(235995174),
                    GetLocalizedText(560852015),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }
        }

        try
        {
            AppendToLog(ClientInvariantResourceRuntime.Get(1377237407));
            // The listener is created and started before the logout URL is fetched and the browser
            // opened, so it is already running when the browser step happens. Await using disposes
            // it when the try block exits, including on an exception.
            await using var logoutListener = authSessionCoordinator.CreateHostedAuthingLogoutListener();
            logoutListener.Start();
            AppendToLog(ClientInvariantResourceRuntime.Get(1507408094));
            var logoutUrl = await authSessionCoordinator.GetHostedAuthingLogoutUrlAsync(authenticatedSession.ServerApiBaseUrl, CancellationToken.None);
            // Only the part before '?' is logged, so the query string is not written. A null URL
            // yields null through the conditional access, and the format writes an empty value.
            AppendToLog(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1526053675), logoutUrl?.Split('?')[0]));
            await authSessionCoordinator.LogoutAsync(CancellationToken.None);
            AppendToLog(ClientInvariantResourceRuntime.Get(1547073543));
            OpenInBrowser(logoutUrl);
            AppendToLog(ClientInvariantResourceRuntime.Get(1556228307));
            // Waits with no cancellation, so the handler stays suspended until the listener
            // completes or throws; the window closes only after that.
            await logoutListener.WaitForCompletionAsync(CancellationToken.None);
            AppendToLog(ClientInvariantResourceRuntime.Get(1541585440));
            // ExitReason is set before Close so that it is already in place while the window
            // closes.
            ExitReason = MainWindowExitReason.Logout;
            Close();
        }
        catch (Exception ex)
        {
            AppendToLog(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1465816528), ex.GetType().FullName, ex.Message));
            ShowError(ex, GetLocalizedText(291124051));
        }
    }

    private void ScreenshotButton_Click(object sender, RoutedEventArgs e)
    {
        sessionRunner.CaptureScreenshot();
    }

    /// <summary>
    /// The toggle goes by the local flag, not by sessionRunner. Other handlers reset the flag to
    /// false without calling StopContinuousScreenshots here.
    /// </summary>
    private void ContinuousScreenshotButton_Click(object sender, RoutedEventArgs e)
    {
        if (continuousScreenshotsOn)
        {
            sessionRunner.StopContinuousScreenshots();
            continuousScreenshotsOn = false;
            return;
        }

        sessionRunner.StartContinuousScreenshots();
        continuousScreenshotsOn = true;
    }

    /// <summary>
    /// Does nothing while scenes are disabled. The dialog is pre-filled only when a scene name
    /// exists. The store and view model are updated only when the dialog returns true; a cancel or
    /// close returns false or null.
    /// </summary>
    private void SceneButton_Click(object sender, RoutedEventArgs e)
    {
        if (!handshakeViewModel.IsSceneEnabled)
        {
            return;
        }

        var dialog = new SceneNameDialog(handshakeViewModel.HasSceneName ? handshakeViewModel.SceneName : null)
        {
            Owner = this
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The store is updated before the view model, so both hold the same name.
        sessionStore.SetSceneName(dialog.SceneName);
        handshakeViewModel.SetSceneName(dialog.SceneName);
    }

    private void SaveAllMenuItem_Click(object sender, RoutedEventArgs e)
    {
        SaveSession(false);
    }

    private void SaveSelectedRangeMenuItem_Click(object sender, RoutedEventArgs e)
    {
        SaveSession(true);
    }

    /// <summary>
    /// Enables saveMenuItem only when TryGetSelectionRange succeeds, then opens the context menu
    /// anchored to the save button.
    /// </summary>
    private void SaveMenuButton_Click(object sender, RoutedEventArgs e)
    {
        saveMenuItem.IsEnabled = TryGetSelectionRange(out _, out _);
        saveContextMenu.PlacementTarget = saveMenuButton;
        saveContextMenu.IsOpen = true;
    }

    /// <summary>
    /// The first click starts recording, anchored at the current session duration in seconds. A
    /// later click ends it at the duration at that moment.
    /// </summary>
    private void RecordingButton_Click(object sender, RoutedEventArgs e)
    {
        if (!handshakeViewModel.IsRecording)
        {
            var anchor = GetSessionDurationSeconds();
            handshakeViewModel.BeginRecording(anchor);
            return;
        }

        // 再次点击：以该点为右边界题材记录区间。
        handshakeViewModel.EndRecording(GetSessionDurationSeconds());
        OnSessionStopped();
    }

    /// <summary>
    /// After the user picks a file, the live session is stopped and the chart flow finished before
    /// the package is read. If LoadPackage throws, the session has already been stopped and the
    /// recording cleared, and only the error is shown.
    /// </summary>
    private async void LoadDataButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = Localizer.Service.Get(381615152),
            Filter = Localizer.Service.Get(291817246),
            InitialDirectory = GetOutputDirectory()
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            sessionRunner.StopActiveSession();
            await activityLog.ReleaseAdmissionAsync(CancellationToken.None);
            FinishChartFlow(ClientInvariantResourceRuntime.Get(1573203127));

            continuousScreenshotsOn = false;
            handshakeViewModel.ClearRecording();

            var package = SessionExporter.LoadPackage(dialog.FileName);

            isDeviceSelectionSuppressed = true;
            try
            {
                // The store is loaded before the view model, and both loads run under suppression,
                // reset in the finally block.
                sessionStore.LoadExportPackage(package);
                handshakeViewModel.LoadOfflinePackage(package);
            }
            finally
            {
                isDeviceSelectionSuppressed = false;
            }
        }
        catch (Exception ex)
        {
            ShowError(ex, GetLocalizedText(197244294));
        }
    }

    private void ChartOptionsButton_Click(object sender, RoutedEventArgs e)
    {
        chartOptionsPopup.IsOpen = !chartOptionsPopup.IsOpen;
    }

    /// <summary>
    /// If the close coordinator refuses, the close is cancelled and nothing else runs. Otherwise,
    /// pending loads and captures are cancelled. Admission release is started without awaiting,
    /// because this override is synchronous. The chart flow is finished next, so its end event is
    /// tracked before the tracker is disposed.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (!sessionCloseCoordinator.RequestClose())
        {
            e.Cancel = true;
            return;
        }

        CancelPresentationLoad();
        CancelPresentationCapture();
        _ = activityLog.ReleaseAdmissionAsync(CancellationToken.None);
        FinishChartFlow(ClientInvariantResourceRuntime.Get(1471810473));

        try
        {
            // Disposal is waited on synchronously here; any exception from it is swallowed so the
            // close continues.
            analyticsTracker.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
        catch
        {
        }

        base.OnClosing(e);
    }

    /// <summary>
    /// Stops the debounce timer and detaches the timer, window hook and localizer handlers. The
    /// update service is disposed only when this window owns it and it implements IDisposable.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        deviceChangeTimer.Stop();
        deviceChangeTimer.Tick -= OnDeviceChangeDebounceTick;
        windowHookSource?.RemoveHook(OnWindowMessage);
        windowHookSource = null;
        Localizer.Service.PropertyChanged -= OnServicePropertyChanged;
        if (isUpdateServiceOwned)
        {
            (appUpdateService as IDisposable)?.Dispose();
        }

        base.OnClosed(e);
    }

    /// <summary>
    /// Does nothing when no chart flow is active. Telemetry runs first, so any milestone that has
    /// just become due is sent before the end event. Duration is zero when the start time is
    /// missing.
    /// </summary>
    private void FinishChartFlow(string reason)
    {
        if (activeFlowId is null)
        {
            return;
        }

        Telemetry();
        var duration = activeFlowStartedAt.HasValue
            ? DateTimeOffset.UtcNow - activeFlowStartedAt.Value
            : TimeSpan.Zero;

        analyticsTracker.TrackEvent(
            UploadMessages.UploadText23,
            activeFlowId,
            new Dictionary<string, string>
            {
                [ClientInvariantResourceRuntime.Get(1568230402)] = reason,
                [ClientInvariantResourceRuntime.Get(1694230171)] = FormatElapsedMinutes(duration),
                [SessionMessages.SessionText7] = FormatSampleCount(sessionStore.Samples.Count)
            },
            null);
        // EndDeviceFlow takes effect only when deviceFlowId equals the active flow id; otherwise
        // the device flow stays open.
        EndDeviceFlow(activeFlowId.Value);
        activeFlowId = null;
        activeFlowStartedAt = null;
        // Milestone flags are reset so the next chart flow can report them again.
        hasLoggedFirstSample = false;
        hasLoggedLongSession = false;
    }

    /// <summary>
    /// Each milestone is sent at most once per chart flow, guarded by its flag. The first-sample
    /// event needs at least one sample. The long-session event needs both at least 10 samples and
    /// at least 30 seconds elapsed. For example, 12 samples at 25 s sends nothing; the same count
    /// at 31 s sends it once.
    /// </summary>
    private void Telemetry()
    {
        if (activeFlowId is null || activeFlowStartedAt is null)
        {
            return;
        }

        var sampleCount = sessionStore.Samples.Count;
        var elapsed = DateTimeOffset.UtcNow - activeFlowStartedAt.Value;
        if (!hasLoggedFirstSample && sampleCount > 0)
        {
            hasLoggedFirstSample = true;
            analyticsTracker.TrackEvent(
                UploadMessages.UploadText20,
                activeFlowId,
                new Dictionary<string, string>
                {
                    [SessionMessages.SessionText8] = FormatElapsedSeconds(elapsed)
                },
                null);
        }

        if (!hasLoggedLongSession && sampleCount >= 10 && elapsed >= TimeSpan.FromSeconds(30))
        {
            hasLoggedLongSession = true;
            analyticsTracker.TrackEvent(
                UploadMessages.UploadText21,
                activeFlowId,
                new Dictionary<string, string>
                {
                    [ClientInvariantResourceRuntime.Get(1694230171)] = FormatElapsedMinutes(elapsed),
                    [SessionMessages.SessionText7] = FormatSampleCount(sampleCount)
                },
                null);
        }
    }

    /// <summary>
    /// Buckets are under 1, 3, 10 and 30 seconds, plus 30 or more. Every check is strictly
    /// less-than, so exactly 3 s falls in the third bucket and 2.5 s in the second.
    /// </summary>
    private static string FormatElapsedSeconds(TimeSpan elapsed)
    {
        var seconds = elapsed.TotalSeconds;
        if (seconds < 1)
        {
            return ClientInvariantResourceRuntime.Get(1547502729);
        }

        if (seconds < 3)
        {
            return ClientInvariantResourceRuntime.Get(1595642628);
        }

        if (seconds < 10)
        {
            return ClientInvariantResourceRuntime.Get(1609315276);
        }

        if (seconds < 30)
        {
            return ClientInvariantResourceRuntime.Get(1331538771);
        }

        return ClientInvariantResourceRuntime.Get(1566409960);
    }

    /// <summary>
    /// Buckets are under 1, 5, 15 and 60 minutes, plus 60 or more. For example, 4.99 minutes lands
    /// in the second bucket and exactly 60 minutes in the last.
    /// </summary>
    private static string FormatElapsedMinutes(TimeSpan elapsed)
    {
        var minutes = elapsed.TotalMinutes;
        if (minutes < 1)
        {
            return ClientInvariantResourceRuntime.Get(1491274093);
        }

        if (minutes < 5)
        {
            return ClientInvariantResourceRuntime.Get(1369205452);
        }

        if (minutes < 15)
        {
            return ClientInvariantResourceRuntime.Get(1628130774);
        }

        if (minutes < 60)
        {
            return ClientInvariantResourceRuntime.Get(1586138469);
        }

        return ClientInvariantResourceRuntime.Get(1401102153);
    }

    /// <summary>
    /// Buckets are under 10, under 100, under 1000, and 1000 or more. An empty store (0 samples) is
    /// the first bucket, and exactly 100 falls in the third.
    /// </summary>
    private static string FormatSampleCount(int count)
    {
        if (count < 10)
        {
            return ClientInvariantResourceRuntime.Get(1475816814);
        }

        if (count < 100)
        {
            return ClientInvariantResourceRuntime.Get(1466020709);
        }

        if (count < 1000)
        {
            return ClientInvariantResourceRuntime.Get(1677849508);
        }

        return ClientInvariantResourceRuntime.Get(1626864141);
    }

    /// <summary>
    /// Clears the device serial, pending presentation work, the device and package lists, the
    /// selection and the filter under suppression. The view is refreshed only after suppression is
    /// lifted.
    /// </summary>
    private void ResetDeviceState()
    {
        continuousScreenshotsOn = false;
        connectedDeviceSerial = null;
        CancelPresentationLoad();
        CancelPresentationCapture();
        isDeviceSelectionSuppressed = true;
        try
        {
            handshakeViewModel.SetDevices(Array.Empty<ConnectedDevice>(), false);
            handshakeViewModel.SetConnectedDeviceDetails(null);
            handshakeViewModel.SetPackages(Array.Empty<InstalledPackage>(), false);
            handshakeViewModel.ClearPackageSelection();
            ApplyPackageSearchFilter();
        }
        finally
        {
            isDeviceSelectionSuppressed = false;
        }

        RefreshSessionView();
    }

    /// <summary>
    /// A missing entitlement gets its own text. Otherwise, the kind is compared against three table
    /// strings in order. The first two kinds show the end time in local time, which is null when
    /// there is no end. The third shows the remaining seconds through FormatDuration, and any other
    /// kind shows the entitlement name.
    /// </summary>
    private static string DescribeEntitlement(QuotaSummaryResponse2 summary)
    {
        var entitlement = summary.ActiveEntitlement;
        if (entitlement is null)
        {
            return GetLocalizedText(145811806);
        }

        var kind = entitlement.Kind;
        if (kind == StringTable.ResourceString339())
        {
            return FormatLocalizedText(364732921, new object[] { entitlement.EndsAt?.LocalDateTime });
        }

        if (kind == StringTable.ResourceString340())
        {
            return FormatLocalizedText(187362403, new object[] { entitlement.EndsAt?.LocalDateTime });
        }

        if (kind == StringTable.ResourceString341())
        {
            return FormatLocalizedText(229034712, new object[] { FormatDuration(summary.RemainingSeconds) });
        }

        return FormatLocalizedText(411965259, new object[] { entitlement.Name });
    }

    /// <summary>
    /// Formats the seconds with FormatDuration and shows the result as a busy message.
    /// </summary>
    private Task ShowDurationNoticeAsync(long seconds, CancellationToken cancellationToken)
    {
        return ShowBusyMessageAsync(Localizer.Service.Format(319945380, new object[] { FormatDuration(seconds) }), cancellationToken);
    }

    private Task ShowWaitAsync(CancellationToken cancellationToken)
    {
        return ShowBusyMessageAsync(Localizer.Service.Get(427524354), cancellationToken);
    }

    private void ShowNotice(string message, string title)
    {
        NoticeDialog.ShowModal(this, message, title);
    }

    /// <summary>
    /// Negative input is clamped to zero. Under an hour, it shows minutes and seconds; from an hour
    /// on, it shows hours and minutes and drops the seconds. For example, 125 gives 2 minutes 5
    /// seconds, and 3725 gives 1 hour 2 minutes.
    /// </summary>
    private static string FormatDuration(long seconds)
    {
        seconds = Math.Max(0L, seconds);
        var hours = seconds / 3600L;
        var minutes = seconds % 3600L / 60L;
        var remainingSeconds = seconds % 60L;
        if (hours <= 0L)
        {
            return Localizer.Service.Format(423400031, new object[] { minutes, remainingSeconds });
        }

        return Localizer.Service.Format(119351796, new object[] { hours, minutes });
    }

    /// <summary>
    /// When no session is active and none is starting, admission release starts without awaiting
    /// and the chart flow is finished. The start-in-flight check keeps the flow of a starting
    /// session open.
    /// </summary>
    private void RefreshSessionView()
    {
        var isSessionActive = sessionRunner.HasActiveSession;
        if (!isSessionActive && !sessionCloseCoordinator.IsStartInFlight)
        {
            _ = activityLog.ReleaseAdmissionAsync(CancellationToken.None);
            FinishChartFlow(ProductMessages.ProductText08);
        }

        handshakeViewModel.RefreshFrom(sessionStore, isSessionActive);
        Telemetry();
        // When the recording tracker reports that metering is due, quota is marked as consumed and
        // the sample reload starts without being awaited.
        if (recordingTracker.ShouldMeterRequest(isSessionActive, sessionStore.Samples.Count))
        {
            recordingTracker.MarkQuotaConsumed();
            _ = ReloadSamplesAsync();
        }

        ScrollScreenshotIntoView();
    }

    /// <summary>
    /// Loaded can fire more than once; a non-null packageSearchBox acts as the guard, so the
    /// drop-down handlers are subscribed only on the first pass that finds the box.
    /// </summary>
    private void PackageComboBox_Loaded(object sender, RoutedEventArgs e)
    {
        if (packageSearchBox is not null)
        {
            return;
        }

        packageSearchBox = packageComboBox.Template.FindName(ClientInvariantResourceRuntime.Get(1564351598), packageComboBox) as TextBox;
        packageComboBox.DropDownOpened += OnPackageDropDownOpened;
        packageComboBox.DropDownClosed += OnPackageDropDownClosed;
        ApplyPackageSearchFilter();
    }

    /// <summary>
    /// Reports a result only for the current device flow and then ends it, so a second result for
    /// the same id is ignored.
    /// </summary>
    private void TrackDeviceFlowResult(Guid flowId, string result, string reason)
    {
        if (deviceFlowId != flowId)
        {
            return;
        }

        analyticsTracker.TrackEvent(
            UploadMessages.UploadText14,
            flowId,
            new Dictionary<string, string>
            {
                [SessionMessages.SessionText1] = ProductMessages.ProductText03,
                [SessionMessages.SessionText4] = result,
                [SessionMessages.SessionText5] = reason
            },
            null);
        EndDeviceFlow(flowId);
    }

    /// <summary>
    /// Opens the drop-down only when there is at least one package option to show.
    /// </summary>
    private void FocusPackageDropDown()
    {
        if (handshakeViewModel.PackageOptions.Count == 0)
        {
            return;
        }

        packageComboBox.Focus();
        packageComboBox.IsDropDownOpen = true;
    }

    private void OnPackageDropDownClosed(object? sender, EventArgs e)
    {
        ClearPendingPackage();
    }

    /// <summary>
    /// Re-filters on every text change. A closed drop-down is opened only when the search box has
    /// keyboard focus and non-empty text, so clearing the text, or a change while the box is
    /// unfocused, leaves it closed.
    /// </summary>
    private void PackageSearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        ApplyPackageSearchFilter();
        if (!packageComboBox.IsDropDownOpen)
        {
            var searchBox = packageSearchBox;
            if (searchBox is not null && searchBox.IsKeyboardFocusWithin && !string.IsNullOrEmpty(searchBox.Text))
            {
                packageComboBox.IsDropDownOpen = true;
            }
        }
    }
}
