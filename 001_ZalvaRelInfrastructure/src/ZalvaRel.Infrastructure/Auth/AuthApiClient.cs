using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.Infrastructure.Auth;

/// <summary>
/// Typed HTTP client for the ZalvaRel authentication API.
/// </summary>
public sealed class AuthApiClient
{
    /// <summary>
    /// Shared by every request. The class is not IDisposable, so it never disposes this client,
    /// whether the caller supplied it or it was created here.
    /// </summary>
    private readonly HttpClient httpClient;
    /// <summary>
    /// One static instance is reused by all calls. Case-insensitive matching lets camelCase server
    /// JSON bind to the PascalCase DTO properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonSerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Initializes a new instance of the <see cref="AuthApiClient"/> class.
    /// </summary>
    /// <param name="httpClient">Optional HTTP client instance used for API calls.</param>
    public AuthApiClient(HttpClient? httpClient = null)
    {
        // When no client is passed, this instance creates its own, with no base address or default
        // headers.
        this.httpClient = httpClient ?? new HttpClient();
    }

    /// <summary>
    /// Registers a new user account with the server.
    /// </summary>
    /// <param name="serverApiBaseUrl">Base API URL, such as <c>http://127.0.0.1:5080</c>.</param>
    /// <param name="email">Account email address.</param>
    /// <param name="password">Account password.</param>
    /// <param name="displayName">Optional display name.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Issued access/refresh token pair.</returns>
    public async Task<AuthTokenPair> RegisterAsync(
        string serverApiBaseUrl,
        string email,
        string password,
        string? displayName,
        CancellationToken cancellationToken)
    {
        // The email is trimmed. A display name that is null or only whitespace is sent as null
        // rather than as an empty string. The second DTO field is always null here, and the
        // password goes as given.
        var response = await this.httpClient.PostAsJsonAsync(
            BuildUrl(serverApiBaseUrl, ClientInvariantResourceRuntime.Get(1603106954)),
            new RegisterRequestDto(email.Trim(), null, password, string.IsNullOrWhiteSpace(displayName) ? null : displayName.Trim()),
            JsonSerializerOptions,
            cancellationToken);

        // Any non-success status becomes an AuthApiException before the body is parsed as tokens.
        return await ReadAuthenticatedResponseAsync(response, cancellationToken);
    }

    /// <summary>
    /// Logs in with an account identifier (email or phone number) and password.
    /// </summary>
    /// <param name="serverApiBaseUrl">Base API URL, such as <c>http://127.0.0.1:5080</c>.</param>
    /// <param name="identifier">Email address or phone number.</param>
    /// <param name="password">Account password.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Issued access/refresh token pair.</returns>
    public async Task<AuthTokenPair> LoginAsync(
        string serverApiBaseUrl,
        string identifier,
        string password,
        CancellationToken cancellationToken)
    {
        // Only the identifier is trimmed, so leading or trailing spaces in the password are sent.
        var response = await this.httpClient.PostAsJsonAsync(
            BuildUrl(serverApiBaseUrl, ClientInvariantResourceRuntime.Get(1480996986)),
            new LoginRequestDto(identifier.Trim(), password),
            JsonSerializerOptions,
            cancellationToken);

        return await ReadAuthenticatedResponseAsync(response, cancellationToken);
    }

    /// <summary>
    /// Requests the server-owned Authing authorization URL for the supplied redirect URI.
    /// </summary>
    /// <param name="serverApiBaseUrl">Base API URL, such as <c>http://127.0.0.1:5080</c>.</param>
    /// <param name="redirectUri">Loopback callback redirect URI expected by the server. It must already be allowlisted server-side.</param>
    /// <param name="state">Opaque loopback login attempt identifier returned by Authing.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Hosted Authing authorization URL.</returns>
    public async Task<string> GetAuthingAuthorizeUrlAsync(
        string serverApiBaseUrl,
        string redirectUri,
        string state,
        CancellationToken cancellationToken)
    {
        var requestUrl = BuildUrl(serverApiBaseUrl, ClientInvariantResourceRuntime.Get(1530056942))
            + string.Format(
                CultureInfo.CurrentCulture,
                ClientInvariantResourceRuntime.Get(1695525797),
                Uri.EscapeDataString(redirectUri),
                Uri.EscapeDataString(state));

        var response = await this.httpClient.GetAsync(requestUrl, cancellationToken);
        // The status is checked first, so an error body is never parsed as the URL payload.
        if (!response.IsSuccessStatusCode)
        {
            throw await CreateApiExceptionAsync(response, cancellationToken);
        }

        var payload = await response.Content.ReadFromJsonAsync<AuthingAuthorizeUrlResponseDto>(JsonSerializerOptions, cancellationToken);
        // A missing payload and a blank URL are both treated as a malformed response.
        if (payload is null || string.IsNullOrWhiteSpace(payload.AuthorizeUrl))
        {
            throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1368760493));
        }

        return payload.AuthorizeUrl;
    }

    /// <summary>
    /// Exchanges an Authing authorization code captured by a loopback callback for ZalvaRel auth tokens.
    /// </summary>
    /// <param name="serverApiBaseUrl">Base API URL, such as <c>http://127.0.0.1:5080</c>.</param>
    /// <param name="code">Authorization code from Authing.</param>
    /// <param name="redirectUri">Exact redirect URI used for the authorization request and must already be allowlisted server-side.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Issued access/refresh token pair.</returns>
    public async Task<AuthTokenPair> LoginWithAuthingAuthorizationCodeAsync(
        string serverApiBaseUrl,
        string code,
        string redirectUri,
        CancellationToken cancellationToken)
    {
        // The code and redirect URI are sent untrimmed. The URI must match the one used when the
        // authorize URL was requested.
        var response = await this.httpClient.PostAsJsonAsync(
            BuildUrl(serverApiBaseUrl, ClientInvariantResourceRuntime.Get(1331243800)),
            new AuthingCodeExchangeRequestDto(code, redirectUri),
            JsonSerializerOptions,
            cancellationToken);

        return await ReadAuthenticatedResponseAsync(response, cancellationToken);
    }

    /// <summary>
    /// Requests the Authing logout URL for the server-configured logout redirect flow.
    /// </summary>
    /// <param name="serverApiBaseUrl">Base API URL, such as <c>http://127.0.0.1:5080</c>.</param>
    /// <param name="redirectUri">Loopback callback redirect URI expected by the server. It must already be allowlisted server-side.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Hosted Authing logout URL.</returns>
    public async Task<string> GetAuthingLogoutUrlAsync(
        string serverApiBaseUrl,
        string redirectUri,
        CancellationToken cancellationToken)
    {
        // The redirect URI is escaped for the same reason as in the authorize request.
        var requestUrl = BuildUrl(serverApiBaseUrl, ClientInvariantResourceRuntime.Get(1684339333))
            + string.Format(
                CultureInfo.CurrentCulture,
                ClientInvariantResourceRuntime.Get(1678473349),
                Uri.EscapeDataString(redirectUri));

        var response = await this.httpClient.GetAsync(requestUrl, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw await CreateApiExceptionAsync(response, cancellationToken);
        }

        var payload = await response.Content.ReadFromJsonAsync<AuthingLogoutUrlResponseDto>(JsonSerializerOptions, cancellationToken);
        if (payload is null || string.IsNullOrWhiteSpace(payload.LogoutUrl))
        {
            throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1381837884));
        }

        return payload.LogoutUrl;
    }

    /// <summary>
    /// Requests an SMS verification code for phone-code login.
    /// </summary>
    /// <param name="serverApiBaseUrl">Base API URL.</param>
    /// <param name="phoneNumber">E.164 phone number.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Task representing the request.</returns>
    public async Task SendPhoneCodeAsync(
        string serverApiBaseUrl,
        string phoneNumber,
        CancellationToken cancellationToken)
    {
        // The phone number is trimmed. On success the response body is ignored.
        var response = await this.httpClient.PostAsJsonAsync(
            BuildUrl(serverApiBaseUrl, ClientInvariantResourceRuntime.Get(1536318347)),
            new SendPhoneCodeRequestDto(phoneNumber.Trim()),
            JsonSerializerOptions,
            cancellationToken);

        // Only the status matters here; there is no payload to validate.
        if (!response.IsSuccessStatusCode)
        {
            throw await CreateApiExceptionAsync(response, cancellationToken);
        }
    }

    /// <summary>
    /// Requests an email verification code for email sign-up.
    /// </summary>
    /// <param name="serverApiBaseUrl">Base API URL.</param>
    /// <param name="email">Destination email address.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Task representing the request.</returns>
    public async Task SendEmailVerificationAsync(
        string serverApiBaseUrl,
        string email,
        CancellationToken cancellationToken)
    {
        // The email is trimmed, and a successful response body is ignored.
        var response = await this.httpClient.PostAsJsonAsync(
            BuildUrl(serverApiBaseUrl, ClientInvariantResourceRuntime.Get(1521142460)),
            new SendEmailVerificationRequestDto(email.Trim()),
            JsonSerializerOptions,
            cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            throw await CreateApiExceptionAsync(response, cancellationToken);
        }
    }

    /// <summary>
    /// Verifies a phone code and logs in or creates the account.
    /// </summary>
    /// <param name="serverApiBaseUrl">Base API URL.</param>
    /// <param name="phoneNumber">E.164 phone number.</param>
    /// <param name="code">Code entered by the user.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Issued access/refresh token pair.</returns>
    public async Task<AuthTokenPair> LoginByPhoneCodeAsync(
        string serverApiBaseUrl,
        string phoneNumber,
        string code,
        CancellationToken cancellationToken)
    {
        // Both the phone number and the code are trimmed, since either may carry pasted
        // whitespace.
        var response = await this.httpClient.PostAsJsonAsync(
            BuildUrl(serverApiBaseUrl, ClientInvariantResourceRuntime.Get(1449816718)),
            new PhoneCodeLoginRequestDto(phoneNumber.Trim(), code.Trim()),
            JsonSerializerOptions,
            cancellationToken);

        return await ReadAuthenticatedResponseAsync(response, cancellationToken);
    }

    /// <summary>
    /// Exchanges a refresh token for a new access/refresh token pair.
    /// </summary>
    /// <param name="serverApiBaseUrl">Base API URL.</param>
    /// <param name="refreshToken">Refresh token from a previous login.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>New token pair.</returns>
    public async Task<AuthTokenPair> RefreshAsync(
        string serverApiBaseUrl,
        string refreshToken,
        CancellationToken cancellationToken)
    {
        // The refresh token is sent exactly as stored, without trimming.
        var response = await this.httpClient.PostAsJsonAsync(
            BuildUrl(serverApiBaseUrl, ClientInvariantResourceRuntime.Get(1460998264)),
            new RefreshTokenRequestDto(refreshToken),
            JsonSerializerOptions,
            cancellationToken);

        return await ReadAuthenticatedResponseAsync(response, cancellationToken);
    }

    /// <summary>
    /// Revokes a refresh token on the server.
    /// </summary>
    /// <param name="serverApiBaseUrl">Base API URL.</param>
    /// <param name="refreshToken">Refresh token to revoke.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Task representing the request.</returns>
    public async Task LogoutAsync(
        string serverApiBaseUrl,
        string refreshToken,
        CancellationToken cancellationToken)
    {
        var response = await this.httpClient.PostAsJsonAsync(
            BuildUrl(serverApiBaseUrl, ClientInvariantResourceRuntime.Get(1498513450)),
            new RefreshTokenRequestDto(refreshToken),
            JsonSerializerOptions,
            cancellationToken);

        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // A 400 or 401 ends the call the same way as success, so the caller cannot tell them
        // apart. Only other failures throw.
        if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized)
        {
            return;
        }

        throw await CreateApiExceptionAsync(response, cancellationToken);
    }

    /// <summary>
    /// Gets the authenticated user's profile using a JWT access token.
    /// </summary>
    /// <param name="serverApiBaseUrl">Base API URL.</param>
    /// <param name="accessToken">JWT access token from login/register.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The authenticated user profile.</returns>
    public async Task<AuthUserProfile> GetCurrentUserAsync(
        string serverApiBaseUrl,
        string accessToken,
        CancellationToken cancellationToken)
    {
        // The request and response are disposed here. The bearer scheme text comes from the
        // resource table.
        using var request = new HttpRequestMessage(HttpMethod.Get, BuildUrl(serverApiBaseUrl, ClientInvariantResourceRuntime.Get(1427045624)));
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
            ClientInvariantResourceRuntime.Get(1577035375),
            accessToken);

        using var response = await this.httpClient.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw await CreateApiExceptionAsync(response, cancellationToken);
        }

        // A JSON body of literal null deserializes to null and is rejected. Invalid JSON throws
        // JsonException instead.
        var payload = await response.Content.ReadFromJsonAsync<MeResponseDto>(JsonSerializerOptions, cancellationToken);
        if (payload is null)
        {
            throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1475096812));
        }

        return new AuthUserProfile(
            payload.UserId,
            payload.Identifier,
            payload.DisplayName,
            payload.Email,
            payload.PhoneNumber,
            payload.IsDisabled,
            payload.CreatedAtUtc);
    }

    /// <summary>
    /// The route is appended directly to the normalized base, with no separator added.
    /// </summary>
    private static string BuildUrl(string serverApiBaseUrl, string route)
    {
        return NormalizeBaseUrl(serverApiBaseUrl) + route;
    }

    /// <summary>
    /// Normalizes and validates an API base URL.
    /// </summary>
    /// <param name="serverApiBaseUrl">Configured base URL (for example <c>http://127.0.0.1:5080</c>).</param>
    /// <returns>Base URL without a trailing slash.</returns>
    public static string NormalizeBaseUrl(string serverApiBaseUrl)
    {
        // Null, empty or whitespace-only input fails here, before any request is sent.
        if (string.IsNullOrWhiteSpace(serverApiBaseUrl))
        {
            throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1402790083));
        }

        return serverApiBaseUrl.Trim().TrimEnd('/');
    }

    private async Task<AuthTokenPair> ReadAuthenticatedResponseAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        if (!response.IsSuccessStatusCode)
        {
            throw await CreateApiExceptionAsync(response, cancellationToken);
        }

        // Token fields are copied without checking them, so empty tokens from the server pass
        // through.
        var payload = await response.Content.ReadFromJsonAsync<AuthResponseDto>(JsonSerializerOptions, cancellationToken);
        if (payload is null)
        {
            throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1562089536));
        }

        return new AuthTokenPair(
            payload.AccessToken,
            payload.AccessTokenExpiresAt,
            payload.RefreshToken,
            payload.RefreshTokenExpiresAt);
    }

    private static async Task<AuthApiException> CreateApiExceptionAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        // The formatted fallback is used only when the body is empty or whitespace. For example,
        // it receives 404 and "Not Found".
        var message = await TryReadApiErrorMessageAsync(response, cancellationToken)
            ?? string.Format(
        CultureInfo.CurrentCulture,
        ClientInvariantResourceRuntime.Get(1684546917),
                (int)response.StatusCode,
                response.ReasonPhrase);
        return new AuthApiException(message, response.StatusCode);
    }

    private static async Task<string?> TryReadApiErrorMessageAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        // The whole body is read as a string so it can be parsed twice and still returned raw.
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(content))
        {
            return null;
        }

        try
        {
            // The validation shape is tried first, so its field errors win over a top-level
            // message. For example, {"errors":{"Email":["a","b"]}} yields two lines, one per
            // value, each formatted with its key.
            var validationProblem = JsonSerializer.Deserialize<ValidationProblemDto>(content, JsonSerializerOptions);
            if (validationProblem?.Errors is { Count: > 0 })
            {
                return string.Join(
                    Environment.NewLine,
                    validationProblem.Errors.SelectMany(
                        static entry => entry.Value.Select(value => string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1381791693), entry.Key, value))));
            }

            // The same text is parsed again as a plain error. JSON carrying neither errors nor a
            // message falls through to the raw text.
            var apiError = JsonSerializer.Deserialize<ApiErrorDto>(content, JsonSerializerOptions);
            if (!string.IsNullOrWhiteSpace(apiError?.Message))
            {
                return apiError.Message.Trim();
            }
        }
        catch (JsonException)
        {
            // Keep raw content fallback for non-JSON or unexpected responses.
        }

        // This is reached for non-JSON bodies, for JSON that fails to parse, and for JSON without
        // usable fields. In every case the trimmed body becomes the message.
        return content.Trim();
    }
}
