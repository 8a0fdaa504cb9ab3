/*
 * Fetches the signed-in user's quota summary from the server and keeps in-memory state on whether
 * a metered plan should still have time charged. QuotaSummaryClient sends one authenticated GET
 * request and either returns the parsed reply or throws InvalidOperationException.
 * MeteredQuotaTracker receives the plan kind through SetPlan and then answers each metering check.
 * It keeps answering yes until MarkQuotaConsumed is called, and ResetQuota or an unauthenticated
 * check clears that flag again.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using App.Resources;
using JsonContexts;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.Infrastructure.Auth;

namespace SessionExport;

    internal sealed class QuotaSummaryClient
    {
        private readonly HttpClient _httpClient;

        /// <summary>
        /// When no HttpClient is passed, a new one is created and kept for the lifetime of this
        /// instance.
        /// </summary>
        public QuotaSummaryClient(HttpClient? httpClient = null)
        {
            _httpClient = httpClient ?? new HttpClient();
        }

        public async Task<QuotaSummaryResponse2> GetQuotaSummaryAsync(
            AuthenticatedSession session,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(session);

            using var request = new HttpRequestMessage(
                HttpMethod.Get,
                AuthApiClient.NormalizeBaseUrl(session.ServerApiBaseUrl) + ClientInvariantResourceRuntime.Get(1627583918));
            request.Headers.Authorization = new AuthenticationHeaderValue(
                ClientInvariantResourceRuntime.Get(1577035375),
                session.Tokens.AccessToken);

            using var response = await _httpClient.SendAsync(request, cancellationToken);
            // For a failed reply, a non-blank body becomes the exception message as it is.
            // Otherwise the numeric status code and reason phrase are formatted in the current
            // culture, for example 404 with its phrase.
            if (!response.IsSuccessStatusCode)
            {
                string? content = await response.Content.ReadAsStringAsync(cancellationToken);
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(content)
                    ? string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        ClientInvariantResourceRuntime.Get(1672677530),
                        (int)response.StatusCode,
                        response.ReasonPhrase)
                    : content);
            }

            // A body that deserializes to null also throws, so a caller receives either a non-null
            // summary or an exception.
            return await response.Content.ReadFromJsonAsync(AppJsonContext.Default.QuotaSummaryResponse, cancellationToken)
                ?? throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1452469540));
        }
    }

    internal sealed record QuotaSummaryResponse2(
        DateTimeOffset ServerTime,
        long RemainingSeconds,
        TimeWindow FreeAccess,
        EntitlementInfo? ActiveEntitlement,
        IReadOnlyList<PlanPeriod> Subscriptions);

    internal sealed record EntitlementInfo(
        string Kind,
        string Name,
        DateTimeOffset? EndsAt);

    internal sealed class MeteredQuotaTracker
    {
        private string? _entitlementKind;
        private bool _quotaExhaustedReported;

        public void SetPlan(string? kind)
        {
            // A blank or whitespace kind clears the plan, and any other kind is stored trimmed, so
            // " x " is kept as "x".
            _entitlementKind = string.IsNullOrWhiteSpace(kind) ? null : kind.Trim();
        }

        public void ResetQuota()
        {
            _quotaExhaustedReported = false;
        }

        public bool ShouldMeterRequest(bool authenticated, int secondsToBurn)
        {
            // When the user is not authenticated, the exhausted flag is cleared, so metering can
            // start fresh after the next sign-in.
            if (!authenticated)
            {
                ResetQuota();
                return false;
            }

            // All three conditions must hold; for example, secondsToBurn of 0 never meters, even
            // on the metered plan.
            return IsMeteredEntitlement && !_quotaExhaustedReported && secondsToBurn > 0;
        }

        public void MarkQuotaConsumed()
        {
            _quotaExhaustedReported = true;
        }

        /// <summary>
        /// The comparison is ordinal and case-sensitive, and a null kind never matches.
        /// </summary>
        private bool IsMeteredEntitlement => string.Equals(
            _entitlementKind,
            StringTable.ResourceString341(),
            StringComparison.Ordinal);
    }
