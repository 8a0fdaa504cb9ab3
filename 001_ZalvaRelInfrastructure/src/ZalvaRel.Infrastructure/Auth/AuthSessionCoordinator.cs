/*
 * Manages the client's signed-in session. Each password, phone-code, registration or hosted-code
 * login gets a token pair, fetches the user profile with its access token, stores the result in
 * CurrentSession and saves it through the session store. TryRestoreAsync rebuilds a session at
 * startup from the stored refresh token and records why in LastRestoreOutcome. The two loopback
 * prefixes are shared: the same text goes into the server requests and the local listeners.
 */
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.Infrastructure.Auth;

public sealed class AuthSessionCoordinator
{
    /// <summary>
    /// Sent both when asking for the authorize URL and when exchanging the returned code, and used
    /// as the listener prefix, so all three see the same redirect target.
    /// </summary>
    private const string AuthingLoopbackCallbackPrefixText = "http://127.0.0.1:38965/authing/callback/";

    /// <summary>
    /// Shared by the logout URL request and the logout listener, so the listener hears the
    /// post-logout redirect.
    /// </summary>
    private const string AuthingLoopbackLogoutCompletePrefixText =
        "http://127.0.0.1:38965/authing/logout-complete/";

    private readonly AuthApiClient _authApiClient;
    private readonly FileAuthSessionStore _sessionStore;

    public AuthSessionCoordinator(AuthApiClient authApiClient, FileAuthSessionStore sessionStore)
    {
        _authApiClient = authApiClient ?? throw new ArgumentNullException(nameof(authApiClient));
        _sessionStore = sessionStore ?? throw new ArgumentNullException(nameof(sessionStore));
    }

    /// <summary>
    /// Null until a login or restore succeeds. It is reset to null by logout, a server mismatch or
    /// a failed refresh.
    /// </summary>
    public AuthenticatedSession? CurrentSession { get; private set; }

    /// <summary>
    /// Reset to None at the start of each restore. A caller reading it after an exception sees
    /// Failed.
    /// </summary>
    public AuthSessionRestoreOutcome LastRestoreOutcome { get; private set; } = AuthSessionRestoreOutcome.None;

    /// <summary>
    /// Passing null skips the server check, so any stored server is accepted.
    /// </summary>
    public Task<AuthenticatedSession?> TryRestoreAsync(CancellationToken cancellationToken = default)
        => TryRestoreAsync(null, cancellationToken);

    /// <summary>
    /// Checks run in this order: load, expiry, server match, then a network refresh and profile
    /// fetch. The cheap local checks therefore reject a session before any request is made.
    /// </summary>
    public async Task<AuthenticatedSession?> TryRestoreAsync(string? expectedServerApiBaseUrl, CancellationToken cancellationToken = default)
    {
        LastRestoreOutcome = AuthSessionRestoreOutcome.None;

        var persistedSession = await _sessionStore.LoadAsync(cancellationToken);
        if (persistedSession is null)
        {
            LastRestoreOutcome = AuthSessionRestoreOutcome.Missing;
            await _sessionStore.ClearAsync(cancellationToken);
            return null;
        }

        // An expiry equal to now already counts as expired. For example, an expiry of 12:00:00
        // checked at 12:00:00 gives Expired with no network call.
        if (persistedSession.RefreshTokenExpiresAtUtc <= DateTimeOffset.UtcNow)
        {
            LastRestoreOutcome = AuthSessionRestoreOutcome.Expired;
            await _sessionStore.ClearAsync(cancellationToken);
            return null;
        }

        // The check runs only when a non-blank expected URL is given. Both sides are normalized
        // and compared ignoring case, so two URLs that differ only in letter case match.
        if (!string.IsNullOrWhiteSpace(expectedServerApiBaseUrl)
            && !string.Equals(
                AuthApiClient.NormalizeBaseUrl(persistedSession.ServerApiBaseUrl),
                AuthApiClient.NormalizeBaseUrl(expectedServerApiBaseUrl),
                StringComparison.OrdinalIgnoreCase))
        {
            await _sessionStore.ClearAsync(cancellationToken);
            CurrentSession = null;
            LastRestoreOutcome = AuthSessionRestoreOutcome.ServerMismatch;
            return null;
        }

        try
        {
            // The refreshed token pair, not the stored token, is what gets saved below. The
            // persisted copy therefore follows the newest refresh token.
            var refreshToken = _sessionStore.RestoreRefreshToken(persistedSession);
            var tokens = await _authApiClient.RefreshAsync(persistedSession.ServerApiBaseUrl, refreshToken, cancellationToken);
            var profile = await _authApiClient.GetCurrentUserAsync(persistedSession.ServerApiBaseUrl, tokens.AccessToken, cancellationToken);
            // The base URL is normalized here, so a later LogoutAsync sends requests to the
            // normalized form.
            CurrentSession = new AuthenticatedSession(
                AuthApiClient.NormalizeBaseUrl(persistedSession.ServerApiBaseUrl),
                tokens,
                profile);
            await _sessionStore.SaveAsync(_sessionStore.CreatePersistedSession(CurrentSession), cancellationToken);
            LastRestoreOutcome = AuthSessionRestoreOutcome.Succeeded;
            return CurrentSession;
        }
        catch (AuthApiException)
        {
            await _sessionStore.ClearAsync(cancellationToken);
            CurrentSession = null;
            LastRestoreOutcome = AuthSessionRestoreOutcome.ApiRejected;
            return null;
        }
        catch (Exception)
        {
            CurrentSession = null;
            LastRestoreOutcome = AuthSessionRestoreOutcome.Failed;
            throw;
        }
    }

    public async Task<AuthenticatedSession> LoginAsync(
        string serverApiBaseUrl,
        string identifier,
        string password,
        CancellationToken cancellationToken)
    {
        var normalizedBaseUrl = AuthApiClient.NormalizeBaseUrl(serverApiBaseUrl);
        var tokens = await _authApiClient.LoginAsync(normalizedBaseUrl, identifier, password, cancellationToken);
        // The URL is normalized once and reused, so the profile call and the saved session use the
        // same form as the login.
        return await BuildAndPersistSessionAsync(normalizedBaseUrl, tokens, persistSession: true, cancellationToken);
    }

    /// <summary>
    /// Only asks the server to send a code. Session state is untouched until LoginByPhoneCodeAsync
    /// uses that code.
    /// </summary>
    public async Task SendPhoneCodeAsync(
        string serverApiBaseUrl,
        string phoneNumber,
        CancellationToken cancellationToken)
    {
        var normalizedBaseUrl = AuthApiClient.NormalizeBaseUrl(serverApiBaseUrl);
        await _authApiClient.SendPhoneCodeAsync(normalizedBaseUrl, phoneNumber, cancellationToken);
    }

    /// <summary>
    /// Triggers a verification message only; neither CurrentSession nor the store changes.
    /// </summary>
    public async Task SendEmailVerificationAsync(
        string serverApiBaseUrl,
        string email,
        CancellationToken cancellationToken)
    {
        var normalizedBaseUrl = AuthApiClient.NormalizeBaseUrl(serverApiBaseUrl);
        await _authApiClient.SendEmailVerificationAsync(normalizedBaseUrl, email, cancellationToken);
    }

    public async Task<AuthenticatedSession> LoginByPhoneCodeAsync(
        string serverApiBaseUrl,
        string phoneNumber,
        string code,
        CancellationToken cancellationToken)
    {
        var normalizedBaseUrl = AuthApiClient.NormalizeBaseUrl(serverApiBaseUrl);
        var tokens = await _authApiClient.LoginByPhoneCodeAsync(normalizedBaseUrl, phoneNumber, code, cancellationToken);
        return await BuildAndPersistSessionAsync(normalizedBaseUrl, tokens, persistSession: true, cancellationToken);
    }

    public async Task<AuthenticatedSession> RegisterAsync(
        string serverApiBaseUrl,
        string email,
        string password,
        string displayName,
        CancellationToken cancellationToken)
    {
        var normalizedBaseUrl = AuthApiClient.NormalizeBaseUrl(serverApiBaseUrl);
        var tokens = await _authApiClient.RegisterAsync(normalizedBaseUrl, email, password, displayName, cancellationToken);
        return await BuildAndPersistSessionAsync(normalizedBaseUrl, tokens, persistSession: true, cancellationToken);
    }

    public async Task<string> GetHostedAuthingAuthorizeUrlAsync(
        string serverApiBaseUrl,
        string state,
        CancellationToken cancellationToken = default)
    {
        var normalizedBaseUrl = AuthApiClient.NormalizeBaseUrl(serverApiBaseUrl);
        // The state value is forwarded unchanged.
        return await _authApiClient.GetAuthingAuthorizeUrlAsync(
            normalizedBaseUrl,
            AuthingLoopbackCallbackPrefixText,
            state,
            cancellationToken);
    }

    /// <summary>
    /// With persistSession false, the session lives only in memory and any previously saved session
    /// is cleared.
    /// </summary>
    public async Task<AuthenticatedSession> LoginWithHostedAuthingCodeAsync(
        string serverApiBaseUrl,
        string code,
        bool persistSession,
        CancellationToken cancellationToken = default)
    {
        var normalizedBaseUrl = AuthApiClient.NormalizeBaseUrl(serverApiBaseUrl);
        var tokens = await _authApiClient.LoginWithAuthingAuthorizationCodeAsync(
            normalizedBaseUrl,
            code,
            AuthingLoopbackCallbackPrefixText,
            cancellationToken);
        return await BuildAndPersistSessionAsync(normalizedBaseUrl, tokens, persistSession, cancellationToken);
    }

    /// <summary>
    /// This listener uses WaitForAppSignal, while the logout listener uses Immediate.
    /// </summary>
    public AuthingLoopbackCallbackListener CreateHostedAuthingCallbackListener()
        => new(
            AuthingLoopbackCallbackPrefixText,
            closeBehavior: AuthingLoopbackCloseBehavior.WaitForAppSignal);

    public async Task<string> GetHostedAuthingLogoutUrlAsync(
        string serverApiBaseUrl,
        CancellationToken cancellationToken)
    {
        var normalizedBaseUrl = AuthApiClient.NormalizeBaseUrl(serverApiBaseUrl);
        return await _authApiClient.GetAuthingLogoutUrlAsync(
            normalizedBaseUrl,
            AuthingLoopbackLogoutCompletePrefixText,
            cancellationToken);
    }

    /// <summary>
    /// CurrentSession is cleared before the server call, so the app is signed out locally even if
    /// that call throws. The finally block clears the store in every case, including when there was
    /// no session and the server call was skipped.
    /// </summary>
    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        var currentSession = CurrentSession;
        CurrentSession = null;

        try
        {
            if (currentSession is not null)
            {
                await _authApiClient.LogoutAsync(currentSession.ServerApiBaseUrl, currentSession.Tokens.RefreshToken, cancellationToken);
            }
        }
        finally
        {
            await _sessionStore.ClearAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Unlike the callback listener, this one also receives two resource texts.
    /// </summary>
    public AuthingLoopbackCallbackListener CreateHostedAuthingLogoutListener()
        => new(
            AuthingLoopbackLogoutCompletePrefixText,
            ClientTextResourceRuntime.GetSourceText(359840148),
            ClientTextResourceRuntime.GetSourceText(128646385),
            closeBehavior: AuthingLoopbackCloseBehavior.Immediate);

    /// <summary>
    /// The profile fetch happens before assignment, so if it throws, CurrentSession keeps its
    /// previous value. When persistSession is false, clearing the store stops an older saved
    /// session from being restored later.
    /// </summary>
    private async Task<AuthenticatedSession> BuildAndPersistSessionAsync(
        string serverApiBaseUrl,
        AuthTokenPair tokens,
        bool persistSession,
        CancellationToken cancellationToken)
    {
        var profile = await _authApiClient.GetCurrentUserAsync(serverApiBaseUrl, tokens.AccessToken, cancellationToken);
        CurrentSession = new AuthenticatedSession(serverApiBaseUrl, tokens, profile);
        if (persistSession)
        {
            await _sessionStore.SaveAsync(_sessionStore.CreatePersistedSession(CurrentSession), cancellationToken);
        }
        else
        {
            await _sessionStore.ClearAsync(cancellationToken);
        }

        return CurrentSession;
    }
}
