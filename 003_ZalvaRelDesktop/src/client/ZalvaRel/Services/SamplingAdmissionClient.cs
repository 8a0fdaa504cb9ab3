/*
 * Requests, renews and releases an admission slot on a server over HTTP for an authenticated
 * session. Each public method builds an authorized POST through CreateRequest, sends it with the
 * shared HttpClient, and maps the status code to a result or an exception. A grant carries the
 * admission id, which the renewal and removal calls then take together with the same session.
 * Responses that are neither successful nor handled as a special case become an
 * InvalidOperationException through ReadHttpFailureAsync.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using App.Resources;
using JsonContexts;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.Infrastructure.Auth;

namespace SessionExport;

/// <summary>
/// Body of the admission request, carrying the caller's client session id.
/// </summary>
internal sealed record StartAdmissionRequest(string ClientSessionId);

internal sealed class SamplingAdmissionClient : ISessionGateway {
    private readonly HttpClient _httpClient;

    /// <summary>
    /// Callers may pass a configured client to share it; without one, a new HttpClient is created
    /// for this instance.
    /// </summary>
    public SamplingAdmissionClient(HttpClient? httpClient = null) {
        _httpClient = httpClient ?? new HttpClient();
    }

    public async Task<AdmissionDecision> GetSessionByNameAsync(
        AuthenticatedSession session,
        string clientSessionId,
        CancellationToken cancellationToken) {
        ArgumentNullException.ThrowIfNull(session, StringTable.ResourceString375());
        using HttpRequestMessage request = CreateRequest(session, HttpMethod.Post,
            ClientInvariantResourceRuntime.Get(1434336810));
        request.Content = JsonContent.Create(new StartAdmissionRequest(clientSessionId),
            AppJsonContext.Default.SamplingAdmissionStartRequest);
        using HttpResponseMessage response = await _httpClient.SendAsync(request, cancellationToken);
        // A 429 counts as a normal refusal only when its JSON body carries the expected code. A
        // null body or any other code throws instead.
        if (response.StatusCode == HttpStatusCode.TooManyRequests) {
            ConcurrencyRejection? capacity = await response.Content.ReadFromJsonAsync(
                AppJsonContext.Default.SamplingAdmissionCapacityFullResponse,
                cancellationToken);
            if (capacity is null || !string.Equals(capacity.Code, ClientInvariantResourceRuntime.Get(1343370369), StringComparison.Ordinal)) {
                throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1593039016));
            }

            // The Retry-After header wins only when it gives a delta; a date form or no header
            // falls back to the body's seconds, raised to at least 1. For example, 0 or -5 becomes
            // one second.
            TimeSpan retryAfter = response.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(Math.Max(1, capacity.RetryAfterSeconds));
            return new AdmissionDecision(false, null, capacity.ActiveCount, capacity.Maximum,
                retryAfter, TimeSpan.Zero);
        }

        if (!response.IsSuccessStatusCode) {
            throw await ReadHttpFailureAsync(response, cancellationToken);
        }

        AdmissionLease result = await response.Content.ReadFromJsonAsync(
            AppJsonContext.Default.SamplingAdmissionStartResponse,
            cancellationToken) ?? throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1503315420));
        // The heartbeat interval is raised to at least one second, so 0 still yields 1s. The
        // expiry is not raised, so 0 gives TimeSpan.Zero.
        return new AdmissionDecision(true, result.AdmissionId, result.ActiveCount, result.Maximum,
            TimeSpan.Zero, TimeSpan.FromSeconds(Math.Max(1, result.HeartbeatIntervalSeconds)),
            TimeSpan.FromSeconds(result.ExpiresInSeconds));
    }

    public async Task<LeaseCheckResult> GetSessionDataAsync(AuthenticatedSession session,
        Guid admissionId, bool activateQuota, CancellationToken cancellationToken) {
        // Taken before sending and returned in every result, so callers can set the server time
        // against the moment the request left.
        DateTimeOffset requestSentAt = DateTimeOffset.UtcNow;
        using HttpRequestMessage request = CreateRequest(session, HttpMethod.Post,
            string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1617143165), admissionId));
        request.Content = JsonContent.Create(new QuotaActivation(activateQuota),
            AppJsonContext.Default.SamplingAdmissionHeartbeatRequest);
        using HttpResponseMessage response = await _httpClient.SendAsync(request, cancellationToken);
        // A 404 is checked before the success test and reported as an unknown admission rather
        // than thrown.
        if (response.StatusCode == HttpStatusCode.NotFound) {
            return new LeaseCheckResult(false, false, 0, null, null,
                requestSentAt, null);
        }

        if (!response.IsSuccessStatusCode) {
            throw await ReadHttpFailureAsync(response, cancellationToken);
        }

        // A 204 has no body to read. It is accepted only when no quota activation was asked for,
        // because activation expects quota data back.
        if (response.StatusCode == HttpStatusCode.NoContent) {
            if (activateQuota) {
                throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1503315420));
            }

            return new LeaseCheckResult(true, false, 0, null, null,
                requestSentAt, null);
        }

        QuotaEnvelope result = await response.Content.ReadFromJsonAsync(
            AppJsonContext.Default.SamplingAdmissionHeartbeatResponse,
            cancellationToken) ?? throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1503315420));
        // With no Quota object, the result means keep running: no stop, 0 seconds left, and no
        // lease end or stop reason. The server time is still passed on.
        return new LeaseCheckResult(true, result.Quota?.ShouldStop ?? false,
            result.Quota?.RemainingSeconds ?? 0, result.ServerTime, result.Quota?.LeaseEndsAt, requestSentAt,
            result.Quota?.StopReason);
    }

    public async Task RemoveSessionAsync(AuthenticatedSession session, Guid admissionId, CancellationToken cancellationToken) {
        using HttpRequestMessage request = CreateRequest(session, HttpMethod.Post,
            string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1407949325), admissionId));
        using HttpResponseMessage response = await _httpClient.SendAsync(request, cancellationToken);
        // A 404 counts as already removed, so releasing an admission the server has dropped does
        // not throw.
        if (response.StatusCode is not HttpStatusCode.NotFound && !response.IsSuccessStatusCode) {
            throw await ReadHttpFailureAsync(response, cancellationToken);
        }
    }

    private static HttpRequestMessage CreateRequest(AuthenticatedSession session, HttpMethod method, string path) {
        ArgumentNullException.ThrowIfNull(session, StringTable.ResourceString375());
        // The path is added straight onto the normalized base URL.
        HttpRequestMessage request = new(method, AuthApiClient.NormalizeBaseUrl(session.ServerApiBaseUrl) + path);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
            ClientInvariantResourceRuntime.Get(1577035375), session.Tokens.AccessToken);
        return request;
    }

    /// <summary>
    /// Returns the exception instead of throwing it, so callers write throw await. A non-blank body
    /// becomes the message as is; otherwise the message is formatted from the numeric status and
    /// the reason phrase.
    /// </summary>
    private static async Task<InvalidOperationException> ReadHttpFailureAsync(HttpResponseMessage response,
        CancellationToken cancellationToken) {
        string content = await response.Content.ReadAsStringAsync(cancellationToken);
        return new InvalidOperationException(string.IsNullOrWhiteSpace(content)
            ? string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1314529487), (int)response.StatusCode,
                response.ReasonPhrase)
            : content);
    }
}
