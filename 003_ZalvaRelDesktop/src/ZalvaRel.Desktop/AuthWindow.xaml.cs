/*
 * Runs a browser-based sign-in as a modal WPF window and hands the result back to the code that
 * opened it. A click starts ContinueWithAuthingAsync. It starts a loopback callback listener from
 * the AuthSessionCoordinator, opens the authorize address in the default browser, waits for the
 * callback, checks its state value, and exchanges the returned code for a session. On success, the
 * session and the still-running listener are exposed through read-only properties and the dialog
 * closes with a true result. On failure, the status text shows the error and the window stays
 * open. Each step is optionally reported to an analytics uploader under one session id.
 */
namespace ZalvaRel.Desktop;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using SessionExport;
using JsonContexts;
using ZalvaRel.Infrastructure.Auth;

public partial class AuthWindow : Window
{
    private readonly AuthSessionCoordinator authSessionCoordinator;
    private readonly AuthWindowViewModel viewModel;
    /// <summary>
    /// Null when the window is created through the public constructor. Every tracking call uses ?.,
    /// so analytics is skipped in that case.
    /// </summary>
    private readonly ProductEventUploader? productAnalyticsClient;
    /// <summary>
    /// Ties all events from one sign-in window together. The public constructor passes a fresh Guid
    /// for each window.
    /// </summary>
    private readonly Guid analyticsSessionId;

    private AuthenticatedSession? authenticatedSession;
    /// <summary>
    /// Set only after a successful login. Ownership of this running listener passes to the caller,
    /// and the window does not dispose it.
    /// </summary>
    private AuthingLoopbackCallbackListener? completedHostedLoginListener;

    public AuthWindow(AuthSessionCoordinator authSessionCoordinator, string initialServerApiBaseUrl)
        : this(authSessionCoordinator, initialServerApiBaseUrl, null, Guid.NewGuid())
    {
    }

    internal AuthWindow(
        AuthSessionCoordinator authSessionCoordinator,
        string initialServerApiBaseUrl,
        ProductEventUploader? productAnalyticsClient,
        Guid analyticsSessionId)
    {
        this.authSessionCoordinator = authSessionCoordinator
            ?? throw new ArgumentNullException(nameof(authSessionCoordinator));
        this.productAnalyticsClient = productAnalyticsClient;
        this.analyticsSessionId = analyticsSessionId;
        this.viewModel = new AuthWindowViewModel(initialServerApiBaseUrl);
        this.InitializeComponent();
        this.DataContext = this.viewModel;
        // Puts the button into its idle state: enabled and showing the idle caption.
        this.SetBusy(false);
    }

    public AuthenticatedSession? AuthenticatedSession
    {
        get => this.authenticatedSession;
        private set => this.authenticatedSession = value;
    }

    public AuthingLoopbackCallbackListener? CompletedHostedLoginListener
    {
        get => this.completedHostedLoginListener;
        private set => this.completedHostedLoginListener = value;
    }

    /// <summary>
    /// An event handler has to be async void. The IsBusy check drops clicks that arrive while a
    /// login is already running, because busy is cleared only in the finally block.
    /// </summary>
    private async void ContinueWithAuthingButton_Click(object sender, RoutedEventArgs e)
    {
        if (this.viewModel.IsBusy)
        {
            return;
        }

        await this.ContinueWithAuthingAsync();
    }

    private async Task ContinueWithAuthingAsync()
    {
        this.SetBusy(true);
        this.productAnalyticsClient?.TrackEvent(
            UploadMessages.UploadText05,
            this.analyticsSessionId,
            new Dictionary<string, string> { [SessionMessages.SessionText2] = ProductMessages.ProductText09 },
            null);
        // Kept in a local until success so that the finally block disposes it on every failure
        // path.
        AuthingLoopbackCallbackListener? authingCallbackListener = null;
        // Records the step in progress. It is overwritten just before each step, so a failure is
        // reported with the last step reached. For example, an exception while waiting for the
        // callback leaves it at ProductText14.
        string loginFailureErrorCode = ProductMessages.ProductText10;
        try
        {
            // 24 random bytes become a 48-character hex state. The callback must return it
            // unchanged, and the comparison is ordinal.
            string state = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
            loginFailureErrorCode = ProductMessages.ProductText11;
            authingCallbackListener = this.authSessionCoordinator.CreateHostedAuthingCallbackListener();
            // The listener is running before the browser is opened, so it is ready to receive the
            // redirect back.
            authingCallbackListener.Start();
            this.viewModel.StatusMessage = Localizer.Service.Get(430512054);
            loginFailureErrorCode = ProductMessages.ProductText12;

            // ConfigureAwait(true) keeps each continuation on the UI thread. That is required
            // because the view model and the button are touched after every await.
            var authorizeUrl = await this.authSessionCoordinator.GetHostedAuthingAuthorizeUrlAsync(
                    this.viewModel.ServerApiBaseUrl,
                    state,
                    CancellationToken.None)
                .ConfigureAwait(true);
            loginFailureErrorCode = ProductMessages.ProductText13;
            OpenInBrowser(authorizeUrl);
            this.productAnalyticsClient?.TrackEvent(
                UploadMessages.UploadText06,
                this.analyticsSessionId,
                new Dictionary<string, string> { [SessionMessages.SessionText1] = ProductMessages.ProductText01 },
                null);

            this.viewModel.StatusMessage = Localizer.Service.Get(107205515);
            loginFailureErrorCode = ProductMessages.ProductText14;
            var callback = await authingCallbackListener
                .WaitForCallbackAsync(CancellationToken.None)
                .ConfigureAwait(true);

            // A callback whose state differs from the one sent is rejected. The throw lands in the
            // general catch with the current stage.
            if (!string.Equals(callback.State, state, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1427676956));
            }

            this.productAnalyticsClient?.TrackEvent(
                UploadMessages.UploadText07,
                this.analyticsSessionId,
                new Dictionary<string, string> { [SessionMessages.SessionText1] = ProductMessages.ProductText01 },
                null);

            this.viewModel.StatusMessage = Localizer.Service.Get(304044073);
            loginFailureErrorCode = ProductMessages.ProductText15;
            var session = await this.authSessionCoordinator.LoginWithHostedAuthingCodeAsync(
                    this.viewModel.ServerApiBaseUrl,
                    callback.Code,
                    this.viewModel.RememberLogin,
                    CancellationToken.None)
                .ConfigureAwait(true);

            // Assigned before the window closes so the opener can read it afterwards.
            this.AuthenticatedSession = session;
            this.productAnalyticsClient?.TrackEvent(
                UploadMessages.UploadText08,
                this.analyticsSessionId,
                new Dictionary<string, string>
                {
                    [SessionMessages.SessionText2] = ProductMessages.ProductText09,
                    [SessionMessages.SessionText1] = ProductMessages.ProductText01,
                },
                null);
            // The listener is handed over still running. Nulling the local stops the finally block
            // from disposing it.
            this.CompletedHostedLoginListener = authingCallbackListener;
            authingCallbackListener = null;
            this.DialogResult = true;
            this.Close();
        }
        catch (AuthApiException exception)
        {
            // API errors show their own message text unchanged and carry their own error code.
            this.TrackLoginFailure(this.analyticsSessionId, loginFailureErrorCode, ProductMessages.ProductText16);
            this.viewModel.StatusMessage = exception.Message;
        }
        catch (Exception exception)
        {
            // Timeouts get a separate error code; every other exception shares one. The shown
            // message is prefixed with localized text.
            this.TrackLoginFailure(
                this.analyticsSessionId,
                loginFailureErrorCode,
                exception is TimeoutException ? ProductMessages.ProductText17 : ProductMessages.ProductText08);
            this.viewModel.StatusMessage = Localizer.Service.Get(152660091) + exception.Message;
        }
        finally
        {
            // On success the local is already null here, so only a failed attempt disposes the
            // listener.
            if (authingCallbackListener is not null)
            {
                await authingCallbackListener.DisposeAsync().ConfigureAwait(true);
            }
            // Always re-enables the button, including after a failed step.
            this.SetBusy(false);
        }
    }

    /// <summary>
    /// Maps the stage to the analytics event of the step that failed. ProductText15 (code exchange)
    /// maps to UploadText08, ProductText13 (opening the browser) to UploadText06, and ProductText14
    /// (waiting for the callback) to UploadText07. The earlier stages fall back to UploadText05,
    /// the event sent at start. The stage and error code are added as properties.
    /// </summary>
    private void TrackLoginFailure(Guid analyticsSessionId, string stage, string errorCode)
    {
        string eventName = string.Equals(stage, ProductMessages.ProductText15, StringComparison.Ordinal)
            ? UploadMessages.UploadText08
            : string.Equals(stage, ProductMessages.ProductText13, StringComparison.Ordinal)
                ? UploadMessages.UploadText06
                : string.Equals(stage, ProductMessages.ProductText14, StringComparison.Ordinal)
                    ? UploadMessages.UploadText07
                    : UploadMessages.UploadText05;
        this.productAnalyticsClient?.TrackEvent(
            eventName,
            analyticsSessionId,
            new Dictionary<string, string>
            {
                [SessionMessages.SessionText2] = ProductMessages.ProductText09,
                [SessionMessages.SessionText1] = ProductMessages.ProductText03,
                [SessionMessages.SessionText4] = stage,
                [SessionMessages.SessionText5] = errorCode,
            },
            null);
    }

    /// <summary>
    /// Keeps the view model flag, the button's enabled state and its caption in step with each
    /// other.
    /// </summary>
    private void SetBusy(bool isBusy)
    {
        this.viewModel.IsBusy = isBusy;
        this.continueButton.IsEnabled = !isBusy;
        this.continueButton.Content = isBusy ? Localizer.Service.Get(245480547) : Localizer.Service.Get(285630009);
    }

    /// <summary>
    /// Accepts only absolute http or https addresses. Anything else throws, and the caller's
    /// general catch reports it under the browser stage. UseShellExecute lets the shell open the
    /// address with the default handler.
    /// </summary>
    private static void OpenInBrowser(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new InvalidOperationException("The authorization address is not a web address.");
        }

        Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
    }
}
