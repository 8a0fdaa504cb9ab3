/*
 * Runs the desktop client's lifetime. Startup loads resource catalogs and environment settings,
 * starts analytics, then tries to restore a saved sign-in before falling back to an interactive
 * login window. Each signed-in session gets a fresh UpdateChecker, a possible forced-update gate
 * and a modal MainWindow. When the main window closes with a logout, the code loops back to login
 * with a new flow id; any other exit shuts the app down. The auth coordinator, update checker and
 * analytics uploader are kept in fields so the helper methods and OnExit can reach them, and
 * startup failures are appended to a local log file.
 */
using System.IO;
using System.Windows;
using JsonContexts;
using SessionExport;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.Infrastructure.Auth;

namespace ZalvaRel.Desktop;

public partial class App
{
    /// <summary>
    /// Created once in OnStartup and reused for every login pass after logout; the helper methods
    /// return a null or empty result while it is still null.
    /// </summary>
    private AuthSessionCoordinator? authCoordinator;
    /// <summary>
    /// Rebuilt for each session because UpdateChecker.Create takes the session; the previous
    /// instance is disposed first, and OnExit disposes the last one.
    /// </summary>
    private UpdateChecker? updateService;
    /// <summary>
    /// Stays null if startup fails before it is created, which is why OnExit and
    /// TryRestoreAuthenticatedSessionAsync check it for null.
    /// </summary>
    private ProductEventUploader? analyticsCollector;
    private Guid installationId;

    /// <summary>
    /// Log file under the local application data folder, written only by LogStartupException.
    /// </summary>
    private static readonly string StartupLogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        ClientInvariantResourceRuntime.Get(1576470606),
        ClientInvariantResourceRuntime.Get(1578228739),
        ClientInvariantResourceRuntime.Get(1661931380));

    /// <summary>
    /// This is async void because it overrides a WPF method, so no caller can observe a failure;
    /// every exception is therefore caught below.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        // Captured before any initialization so that the first tracked event carries the actual
        // launch time.
        var applicationStartedAt = DateTimeOffset.UtcNow;
        var authenticationFlowId = Guid.NewGuid();
        base.OnStartup(e);
        // The login and main windows are shown one after another as dialogs. Under the default
        // shutdown mode, closing the login window would end the app before the main window opens.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        try
        {
            ResourceLookup.InitializeRuntime(ClientResourceCatalogLocator.ResolveInvariantCatalogPath(AppContext.BaseDirectory));
            ClientTextResourceRuntime.Initialize(ClientResourceCatalogLocator.ResolveLocalizedCatalogPath(AppContext.BaseDirectory));
            Localizer.Initialize(
                ClientResourceCatalogLocator.ResolveLocalizedCatalogPath(AppContext.BaseDirectory),
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    ClientInvariantResourceRuntime.Get(1576470606),
                    ClientInvariantResourceRuntime.Get(1554115679),
                    ClientInvariantResourceRuntime.Get(1400658553)));

            var environmentConfig = ZalvaRel.Infrastructure.Tooling.EnvConfigLoader.Load(AppContext.BaseDirectory);
            // An explicit ServerApiBaseUrl from the environment config wins; a null, empty or
            // whitespace value falls back to a built-in default.
            var initialServerApiBaseUrl = ResolveServerApiBaseUrl(environmentConfig);
            installationId = DeviceIdentity.GetInstallationId();
            // Every event recorded during one sign-in shares authenticationFlowId, so those events
            // can be grouped.
            analyticsCollector = ProductEventUploader.Create(
                initialServerApiBaseUrl,
                installationId,
                null);
            analyticsCollector.TrackEvent(
                UploadMessages.UploadText01,
                authenticationFlowId,
                null,
                applicationStartedAt);
            analyticsCollector.TrackEvent(
                UploadMessages.UploadText02,
                authenticationFlowId,
                new Dictionary<string, string>
                {
                    [SessionMessages.SessionText1] = ProductMessages.ProductText01,
                });
            authCoordinator = CreateAuthCoordinator();
            // Null means nothing was restored or the restore failed, so the first loop pass shows
            // the login window.
            var restoredSession = await TryRestoreAuthenticatedSessionAsync(initialServerApiBaseUrl, authenticationFlowId);
            while (true)
            {
                var authResult = restoredSession is null
                    ? await CompleteAuthenticationFlowAsync(initialServerApiBaseUrl, authenticationFlowId)
                    : new LoginResult(restoredSession, null);
                // Cleared so that a pass after logout always asks for an interactive login instead
                // of reusing the first restored session.
                restoredSession = null;
                var session = authResult.Session;
                // Null when login was cancelled or there is no coordinator; the app then exits.
                if (session is null)
                {
                    Shutdown();
                    return;
                }

                updateService?.Dispose();
                updateService = UpdateChecker.Create(environmentConfig.UpdateDownloadUrl, session);

                // True only for a mandatory update; an optional update offer lets startup
                // continue.
                if (await EnforceForcedUpdateAsync())
                {
                    Shutdown();
                    return;
                }

                var mainWindow = new MainWindow(authCoordinator, session, updateService, installationId, authenticationFlowId);
                // The completed login listener is released only after the main window has loaded
                // and been brought to the front.
                mainWindow.Loaded += async (_, _) =>
                {
                    WindowActivator.BringToFront(mainWindow);
                    if (authResult.CompletedHostedLoginListener is not null)
                    {
                        await authResult.CompletedHostedLoginListener.AllowBrowserCloseAndDisposeAsync();
                    }
                };
                MainWindow = mainWindow;
                // Blocks until the main window closes; its ExitReason decides whether to log in
                // again.
                mainWindow.ShowDialog();
                if (mainWindow.ExitReason != MainWindowExitReason.Logout)
                {
                    break;
                }

                // Each sign-in after a logout gets its own flow id, so its events are kept apart
                // from the previous session's events.
                authenticationFlowId = Guid.NewGuid();
            }

            Shutdown();
        }
        catch (Exception exception)
        {
            // In explicit shutdown mode the process would otherwise stay alive with no window, so
            // every startup failure is logged, shown and followed by Shutdown.
            LogStartupException(ClientInvariantResourceRuntime.Get(1453001036), exception);
            MessageBox.Show(exception.Message, Localizer.Service.Get(220537439), MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Waits synchronously because OnExit cannot be awaited; disposal errors are ignored so
        // that exit still completes.
        if (analyticsCollector is not null)
        {
            try
            {
                analyticsCollector.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
            catch
            {
            }
        }
        updateService?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Returns true when the app must close. The check gets 10 seconds, and a timeout or any other
    /// error counts as no update. Only a result with Status Preview and a non-null Update goes
    /// further. ForceUpdate true selects message 610000033 and title 610000036 and returns true.
    /// ForceUpdate false selects 610000032 and 610000035 and returns false. In both cases, a
    /// ReportLevel.Warning choice runs OpenPackage.
    /// </summary>
    private async Task<bool> EnforceForcedUpdateAsync()
    {
        if (updateService is null)
        {
            return false;
        }

        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        UpdateCheckResult result;
        try
        {
            result = await updateService.CheckForUpdatesAsync(cancellation.Token);
        }
        catch
        {
            return false;
        }

        if (result.Status != ChannelKind.Preview || result.Update is null)
        {
            return false;
        }

        var messageKey = result.Update.ForceUpdate
            ? 610000033
            : 610000032;
        var titleKey = result.Update.ForceUpdate ? 610000036 : 610000035;
        var choice = NoticeDialog.ShowResult(
            null,
            Localizer.Service.Get(610000017),
            Localizer.Service.Format(messageKey, result.Update.DisplayVersion, updateService.CurrentVersion),
            Localizer.Service.Get(610000034),
            Localizer.Service.Get(titleKey));
        if (choice == ReportLevel.Warning)
        {
            OpenPackage();
        }

        return result.Update.ForceUpdate;
    }

    /// <summary>
    /// A failing Refresh is reported in an error box instead of propagating into the update check.
    /// </summary>
    private void OpenPackage()
    {
        try
        {
            updateService?.Refresh();
        }
        catch
        {
            MessageBox.Show(Localizer.Service.Get(610000038), Localizer.Service.Get(610000015), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Records a start event and an outcome event under the same flow id. The outcome properties
    /// tell apart a restored session, an expired local session that was removed, and any other
    /// miss. Exceptions are logged and turned into null, so startup falls back to interactive
    /// login.
    /// </summary>
    private async Task<AuthenticatedSession?> TryRestoreAuthenticatedSessionAsync(
        string expectedServerApiBaseUrl,
        Guid analyticsFlowId)
    {
        if (authCoordinator is null)
        {
            return null;
        }

        analyticsCollector?.TrackEvent(
            UploadMessages.UploadText03,
            analyticsFlowId,
            new Dictionary<string, string>
            {
                [SessionMessages.SessionText2] = ProductMessages.ProductText04,
            });
        try
        {
            var restoredSession = await authCoordinator.TryRestoreAsync(expectedServerApiBaseUrl, CancellationToken.None);
            var properties = new Dictionary<string, string>
            {
                [SessionMessages.SessionText2] = ProductMessages.ProductText04,
                [SessionMessages.SessionText3] = restoredSession is null
                    ? ProductMessages.ProductText05
                    : ProductMessages.ProductText06,
            };
            if (restoredSession is not null)
            {
                properties[SessionMessages.SessionText1] = ProductMessages.ProductText01;
            }
            else if (authCoordinator.LastRestoreOutcome == AuthSessionRestoreOutcome.ExpiredLocalSessionRemoved)
            {
                properties[SessionMessages.SessionText1] = ProductMessages.ProductText03;
                properties[SessionMessages.SessionText4] = ProductMessages.ProductText07;
                properties[SessionMessages.SessionText5] = ProductMessages.ProductText16;
            }
            else
            {
                properties[SessionMessages.SessionText1] = ProductMessages.ProductText02;
            }

            analyticsCollector?.TrackEvent(
                UploadMessages.UploadText04,
                analyticsFlowId,
                properties);

            return restoredSession;
        }
        catch (Exception exception)
        {
            analyticsCollector?.TrackEvent(
                UploadMessages.UploadText04,
                analyticsFlowId,
                new Dictionary<string, string>
                {
                    [SessionMessages.SessionText2] = ProductMessages.ProductText04,
                    [SessionMessages.SessionText1] = ProductMessages.ProductText03,
                    [SessionMessages.SessionText4] = ProductMessages.ProductText07,
                    [SessionMessages.SessionText5] = ProductMessages.ProductText08,
                });
            LogStartupException(ClientInvariantResourceRuntime.Get(1416556358), exception);
            return null;
        }
    }

    /// <summary>
    /// Runs synchronously: ShowDialog blocks until the login window closes, so the returned Task is
    /// already complete. Only a true dialog result yields the window's session and listener; cancel
    /// or close gives an empty result, which makes OnStartup shut down.
    /// </summary>
    private Task<LoginResult> CompleteAuthenticationFlowAsync(
        string expectedServerApiBaseUrl,
        Guid analyticsFlowId)
    {
        if (authCoordinator is null)
        {
            return Task.FromResult(new LoginResult(null, null));
        }

        var authWindow = new AuthWindow(
            authCoordinator,
            expectedServerApiBaseUrl,
            analyticsCollector,
            analyticsFlowId);
        authWindow.Loaded += (_, _) => WindowActivator.BringToFront(authWindow);
        var result = authWindow.ShowDialog() == true
            ? new LoginResult(authWindow.AuthenticatedSession, authWindow.CompletedHostedLoginListener)
            : new LoginResult(null, null);
        return Task.FromResult(result);
    }

    /// <summary>
    /// Sessions are persisted in a file under local application data, with secrets passed through
    /// DpapiSecretProtector.
    /// </summary>
    private static AuthSessionCoordinator CreateAuthCoordinator()
    {
        var sessionStore = new FileAuthSessionStore(
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                ClientInvariantResourceRuntime.Get(1576470606),
                ClientInvariantResourceRuntime.Get(1448864680),
                ClientInvariantResourceRuntime.Get(1380239756)),
            new DpapiSecretProtector());
        return new AuthSessionCoordinator(new AuthApiClient(), sessionStore);
    }

    private static string ResolveServerApiBaseUrl(ZalvaRel.Infrastructure.Tooling.EnvConfig environmentConfig)
    {
        if (!string.IsNullOrWhiteSpace(environmentConfig.ServerApiBaseUrl))
        {
            return environmentConfig.ServerApiBaseUrl;
        }

        return ClientInvariantResourceRuntime.Get(1354730547);
    }

    /// <summary>
    /// Appends a timestamped entry built from a resource format string with six arguments. All I/O
    /// errors are swallowed so that logging cannot throw out of the catch blocks that call it.
    /// </summary>
    private static void LogStartupException(string message, Exception exception)
    {
        try
        {
            // Creates the log folder on first use; an existing folder is left unchanged.
            Directory.CreateDirectory(Path.GetDirectoryName(StartupLogPath)!);
            File.AppendAllText(
                StartupLogPath,
                string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    ClientInvariantResourceRuntime.Get(1382398459),
                    DateTimeOffset.Now,
                    message,
                    Environment.NewLine,
                    exception,
                    Environment.NewLine,
                    Environment.NewLine));
        }
        catch
        {
        }
    }
}
