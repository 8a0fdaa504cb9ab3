/*
 * Queues product events in memory and sends them to the server's batch endpoint. TrackEvent adds
 * each event to the shared pending list under gate, and starts a flush once BatchSize events are
 * waiting. The timer also starts a flush every FlushInterval, and DisposeAsync runs a last one.
 * FlushAsync holds sendLock, so only one flush sends at a time; in each round it takes at most
 * BatchSize events until the list is empty, and SendAsync posts each round. Events leave pending
 * before they are sent, so a failed post is logged and never retried.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using JsonContexts;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.Infrastructure.Auth;

namespace ZalvaRel.Desktop;

/// <summary>
/// Collects product events and posts them in batches (<see cref="ProductEventsBatchUpload"/>): when a batch is
/// full, every <see cref="FlushInterval"/>, and when disposed. Before sign-in it posts without a token.
/// Analytics never interrupts the app: a batch that cannot be sent is dropped.
/// </summary>
internal sealed class ProductEventUploader : IAsyncDisposable
{
    internal const string BatchPath = "/api/product-events/batch";
    internal const int BatchSize = 20;
    internal static readonly TimeSpan FlushInterval = TimeSpan.FromSeconds(30);
    private const ushort SchemaVersion = 1;

    private readonly string serverApiBaseUrl;
    private readonly string? accessToken;
    private readonly Guid installationId;
    private readonly HttpClient httpClient;
    private readonly bool ownsHttpClient;
    /// <summary>
    /// Created once per uploader instance, so every batch from one instance carries the same
    /// session id.
    /// </summary>
    private readonly Guid analyticsSessionId = Guid.NewGuid();
    private readonly string clientVersion = typeof(ProductEventUploader).Assembly.GetName().Version?.ToString() ?? string.Empty;
    private readonly object gate = new();
    private readonly List<ProductEventUpload> pending = new();
    /// <summary>
    /// Lets only one flush run at a time, so batches go out in the order they were taken from
    /// pending.
    /// </summary>
    private readonly SemaphoreSlim sendLock = new(1, 1);
    private readonly Timer flushTimer;
    private bool disposed;

    public ProductEventUploader(AuthenticatedSession session, Guid installationId, HttpClient? httpClient = null)
        : this((session ?? throw new ArgumentNullException(nameof(session))).ServerApiBaseUrl, session.Tokens.AccessToken, installationId, httpClient)
    {
    }

    private ProductEventUploader(string serverApiBaseUrl, string? accessToken, Guid installationId, HttpClient? httpClient)
    {
        this.serverApiBaseUrl = AuthApiClient.NormalizeBaseUrl(serverApiBaseUrl);
        this.accessToken = accessToken;
        this.installationId = installationId;
        this.httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        // DisposeAsync disposes only a client created here; a client passed in stays the caller's
        // to dispose.
        ownsHttpClient = httpClient is null;
        // The callback discards the flush task. A tick that comes while a flush is running waits
        // on sendLock behind it.
        flushTimer = new Timer(_ => _ = FlushAsync(), null, FlushInterval, FlushInterval);
    }

    /// <summary>Creates an uploader for events sent before anyone has signed in.</summary>
    public static ProductEventUploader Create(string serverApiBaseUrl, Guid installationId, HttpClient? httpClient = null)
    {
        // With a null token, SendAsync sends no Authorization header.
        return new ProductEventUploader(serverApiBaseUrl, null, installationId, httpClient);
    }

    public void TrackEvent(
        string eventName,
        Guid? flowId,
        Dictionary<string, string>? properties,
        DateTimeOffset? occurredAt = null)
    {
        bool batchFull;
        lock (gate)
        {
            if (disposed)
            {
                // Events tracked after disposal are dropped without an error.
                return;
            }

            // The properties are copied, so later changes by the caller do not reach the queued
            // event. The time defaults to when the event is tracked, not when it is sent.
            pending.Add(new ProductEventUpload(
                Guid.NewGuid(),
                eventName,
                occurredAt ?? DateTimeOffset.UtcNow,
                flowId,
                properties is null ? new Dictionary<string, string>() : new Dictionary<string, string>(properties),
                SchemaVersion));
            batchFull = pending.Count >= BatchSize;
        }

        // The flush starts after gate is released, so the part of it that runs before its first
        // await does not hold the lock.
        if (batchFull)
        {
            _ = FlushAsync();
        }
    }

    /// <summary>Sends every pending event.</summary>
    public async Task FlushAsync()
    {
        await sendLock.WaitAsync().ConfigureAwait(false);
        try
        {
            while (true)
            {
                ProductEventUpload[] batch;
                lock (gate)
                {
                    // Example: with 45 events pending, the rounds take 20, 20 and 5, and a fourth
                    // round finds none and returns. Events tracked during a send join a later
                    // round.
                    batch = pending.Take(BatchSize).ToArray();
                    pending.RemoveRange(0, batch.Length);
                }

                if (batch.Length == 0)
                {
                    return;
                }

                await SendAsync(batch).ConfigureAwait(false);
            }
        }
        finally
        {
            sendLock.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        lock (gate)
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
        }

        // Disposing the timer first stops new ticks. The final flush then waits on sendLock for
        // any flush still running.
        await flushTimer.DisposeAsync().ConfigureAwait(false);
        await FlushAsync().ConfigureAwait(false);
        if (ownsHttpClient)
        {
            httpClient.Dispose();
        }
    }

    private async Task SendAsync(IReadOnlyList<ProductEventUpload> events)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, serverApiBaseUrl + BatchPath);
            if (!string.IsNullOrEmpty(accessToken))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue(ClientInvariantResourceRuntime.Get(1577035375), accessToken);
            }

            request.Content = JsonContent.Create(
                new ProductEventsBatchUpload(analyticsSessionId, clientVersion, CultureInfo.CurrentUICulture.Name, events, installationId),
                AppJsonContext.Default.ProductEventsBatchUpload);
            using HttpResponseMessage response = await httpClient.SendAsync(request).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // A failure to build or send the request is only logged by its message and not
            // rethrown, so the flush goes on to the next batch.
            FileLogger.LogMessage(exception.Message);
        }
    }
}
