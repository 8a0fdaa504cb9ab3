/*
 * Sends a saved session to the signed-in user's server and returns the parsed reply. The URL joins
 * the session's normalized API base with a path from a resource lookup, and the session's access
 * token fills the authorization header. Any non-success status or null reply ends in an
 * InvalidOperationException.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using JsonContexts;
using ZalvaRel.Contracts;

namespace SessionExport;

internal sealed class SessionUploader
{
    private readonly HttpClient httpClient;

    public SessionUploader(HttpClient? httpClient = null)
    {
        // Uses the injected client when one is given, otherwise creates its own.
        this.httpClient = httpClient ?? new HttpClient();
    }

    public async Task<UploadRecord> UploadSessionAsync(
        global::ZalvaRel.Infrastructure.Auth.AuthenticatedSession session,
        SessionUploadRequest uploadRequest,
        CancellationToken cancellationToken)
    {
        // Both arguments are required; a null throws before any request is built or sent.
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(uploadRequest);

        using var requestMessage = new HttpRequestMessage(
            HttpMethod.Post,
            global::ZalvaRel.Infrastructure.Auth.AuthApiClient.NormalizeBaseUrl(session.ServerApiBaseUrl) + global::ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1617898543));
        requestMessage.Headers.Authorization = new AuthenticationHeaderValue(global::ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1577035375), session.Tokens.AccessToken);
        requestMessage.Content = JsonContent.Create(uploadRequest, AppJsonContext.Default.SavedSessionUploadRequest);

        using var response = await httpClient.SendAsync(requestMessage, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var errorBody = await response.Content.ReadAsStringAsync(cancellationToken);
            // A non-blank error body becomes the message as is; otherwise the numeric status code
            // and reason phrase are formatted into a resource template using the current culture.
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(errorBody)
                    ? string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        global::ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1499520842),
                        (int)response.StatusCode,
                        response.ReasonPhrase)
                    : errorBody);
        }

        // A JSON null body deserializes to null and is turned into an exception instead of being
        // returned.
        return await response.Content.ReadFromJsonAsync(AppJsonContext.Default.SavedSessionUploadResponse, cancellationToken)
            ?? throw new InvalidOperationException(global::ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1525440589));
    }
}
