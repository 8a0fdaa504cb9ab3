/*
 * Drives the desktop's server-facing classes against a real HttpListener on a free loopback port.
 * Each test sets Listener.Answer to map "METHOD /path" to a status, a JSON body and an optional
 * Retry-After value. A test may replace Answer between steps to move the client through successes,
 * refusals and failures. Listener records every request line with its Authorization header and
 * every non-empty body. Tests assert on these records, or poll with WaitForAsync for requests the
 * clients send from background work.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using JsonContexts;
using SessionExport;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.Desktop;
using ZalvaRel.Infrastructure.Auth;

namespace ZalvaRel.Tests;

// The desktop's server jobs against a small HTTP listener: entitlement, admission lease, update check,
// product events and MCP setup.
public sealed class DesktopServiceTests : IDisposable
{
    /// <summary>
    /// One listener per test instance, closed in Dispose.
    /// </summary>
    private readonly Listener server = new();

    public void Dispose() => server.Dispose();

    /// <summary>
    /// Built anew on each read, with a trailing slash on the server URL, access token access-1 and
    /// a new user id every time.
    /// </summary>
    private AuthenticatedSession Session => new(
        server.BaseUrl + "/",
        new AuthTokenPair("access-1", DateTimeOffset.UtcNow.AddHours(1), "refresh-1", DateTimeOffset.UtcNow.AddDays(1)),
        new AuthUserProfile(Guid.NewGuid(), "ana@example.com", "Ana", null, null, false, DateTimeOffset.UtcNow));

    [Fact]
    public async Task EntitlementSummaryGrantsSamplingOnlyWithAnActiveEntitlement()
    {
        // Left without its closing brace so each step can append either "}" or an
        // activeEntitlement field followed by "}".
        const string summary = """{"serverTime":"2026-12-10T00:00:00Z","remainingSeconds":600,"freeAccess":{},"subscriptions":[]""";
        server.Answer = _ => (200, summary + "}", null);
        var client = new QuotaSummaryClient();
        var tracker = new MeteredQuotaTracker();

        var refused = await client.GetQuotaSummaryAsync(Session, CancellationToken.None);
        Assert.Null(refused.ActiveEntitlement);
        Assert.Equal($"GET {ClientInvariantResourceRuntime.Get(1627583918)} Bearer access-1", server.Requests.Single());

        server.Answer = _ => (200, summary + ""","activeEntitlement":{"kind":"metered","name":"Pack","endsAt":null}}""", null);
        var granted = await client.GetQuotaSummaryAsync(Session, CancellationToken.None);
        // A metered plan meters one request until MarkQuotaConsumed, after which the same request
        // is no longer metered.
        tracker.SetPlan(granted.ActiveEntitlement!.Kind);
        Assert.True(tracker.ShouldMeterRequest(true, 1));
        tracker.MarkQuotaConsumed();
        Assert.False(tracker.ShouldMeterRequest(true, 1));

        server.Answer = _ => (403, "", null);
        // A 403 surfaces as InvalidOperationException rather than as an empty summary.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetQuotaSummaryAsync(Session, CancellationToken.None));
    }

    [Fact]
    public async Task AdmissionLeaseIsAcquiredKeptAliveAndReleased()
    {
        var id = Guid.NewGuid();
        // The acquire path gets a lease with a one-second heartbeat interval so heartbeats come
        // quickly; every other path gets 204.
        server.Answer = request => request.EndsWith(ClientInvariantResourceRuntime.Get(1434336810))
            ? (200, $$"""{"admissionId":"{{id}}","isExisting":false,"activeCount":1,"maximum":2,"expiresInSeconds":30,"heartbeatIntervalSeconds":1}""", null)
            : (204, "", null);
        var lease = new AdmissionLeaseClient(new SamplingAdmissionClient(), null, null);

        var decision = await lease.AcquireAdmissionAsync(Session, "cs-1", CancellationToken.None);
        Assert.True(decision.Accepted);
        Assert.Equal(TimeSpan.FromSeconds(1), decision.HeartbeatInterval);
        // Waits for the heartbeat posted for the granted id; the bodies sent include the client
        // session id and activateQuota false.
        await server.WaitForAsync("POST " + string.Format(ClientInvariantResourceRuntime.Get(1617143165), id));
        Assert.Contains("""{"clientSessionId":"cs-1"}""", server.Bodies);
        Assert.Contains("""{"activateQuota":false}""", server.Bodies);

        // Release posts with the bearer token and leaves the client without an admission.
        await lease.ReleaseAdmissionAsync(CancellationToken.None);
        Assert.Contains($"POST {string.Format(ClientInvariantResourceRuntime.Get(1407949325), id)} Bearer access-1", server.Requests);
        Assert.False(lease.HasAdmission);
    }

    [Fact]
    public async Task FullCapacityRefusesTheLeaseWithTheServersRetryTime()
    {
        // The body says 9 seconds but the Retry-After header says 7; the test expects the header
        // to decide RetryAfter.
        server.Answer = _ => (429, $$"""{"code":"{{ClientInvariantResourceRuntime.Get(1343370369)}}","activeCount":2,"maximum":2,"retryAfterSeconds":9}""", "7");
        var lease = new AdmissionLeaseClient(new SamplingAdmissionClient(), null, null);

        var decision = await lease.AcquireAdmissionAsync(Session, "cs-1", CancellationToken.None);

        Assert.False(decision.Accepted);
        Assert.Equal(TimeSpan.FromSeconds(7), decision.RetryAfter);
        Assert.False(lease.HasAdmission);

        // A 429 carrying a code other than the one in the first answer is treated as an error, not
        // as a refusal.
        server.Answer = _ => (429, """{"code":"other"}""", null);
        await Assert.ThrowsAsync<InvalidOperationException>(() => lease.AcquireAdmissionAsync(Session, "cs-1", CancellationToken.None));
    }

    [Fact]
    public async Task HeartbeatThatSaysStopOrLosesTheLeaseStopsSampling()
    {
        var id = Guid.NewGuid();
        // A local tuple captured by the Answer lambda, so reassigning it later changes what
        // heartbeats get; the null is cast so the tuple matches Answer's return type.
        var heartbeat = (200, """{"serverTime":"2026-12-10T00:00:00Z","quota":{"leaseEndsAt":"2026-12-10T00:00:00Z","entitlementType":"metered","shouldStop":true,"remainingSeconds":42,"stopReason":"quota"}}""", (string?)null);
        server.Answer = request => request.EndsWith(ClientInvariantResourceRuntime.Get(1434336810))
            ? (200, $$"""{"admissionId":"{{id}}","activeCount":1,"maximum":2,"heartbeatIntervalSeconds":1}""", null)
            : heartbeat;
        // Completed by the stop callback with the remainingSeconds the heartbeat reported, 42
        // here.
        var stopped = new TaskCompletionSource<long>();
        var lost = new TaskCompletionSource();
        var lease = new AdmissionLeaseClient(
            new SamplingAdmissionClient(),
            (seconds, _) => { stopped.TrySetResult(seconds); return Task.CompletedTask; },
            _ => { lost.TrySetResult(); return Task.CompletedTask; });

        await lease.AcquireAdmissionAsync(Session, "cs-1", CancellationToken.None);
        Assert.Equal(42, await stopped.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        // A stop from the server is reported through the callback but keeps the admission.
        Assert.True(lease.HasAdmission);

        // From here heartbeats get 404; after a second acquire, that 404 fires the lost callback
        // and drops the admission.
        heartbeat = (404, "", null);
        await lease.AcquireAdmissionAsync(Session, "cs-2", CancellationToken.None);
        await lost.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(lease.HasAdmission);
    }

    [Fact]
    public async Task HeartbeatsRefusedUntilTheLeaseExpiresEndTheLease()
    {
        // Heartbeats always fail with 500 and the lease expires after 2 seconds; the test expects
        // failures to be tolerated until then, so the lost callback fires no sooner than 2 seconds
        // in.
        server.Answer = request => request.EndsWith(ClientInvariantResourceRuntime.Get(1434336810))
            ? (200, $$"""{"admissionId":"{{Guid.NewGuid()}}","activeCount":1,"maximum":2,"expiresInSeconds":2,"heartbeatIntervalSeconds":1}""", null)
            : (500, "", null);
        var lost = new TaskCompletionSource<TimeSpan>();
        // Started before acquiring, so Elapsed is at least as long as the lease was actually held.
        var held = System.Diagnostics.Stopwatch.StartNew();
        var lease = new AdmissionLeaseClient(new SamplingAdmissionClient(), null, _ => { lost.TrySetResult(held.Elapsed); return Task.CompletedTask; });

        await lease.AcquireAdmissionAsync(Session, "cs-1", CancellationToken.None);

        Assert.True(await lost.Task.WaitAsync(TimeSpan.FromSeconds(10)) >= TimeSpan.FromSeconds(2));
        Assert.False(lease.HasAdmission);
    }

    [Fact]
    public async Task UpdateCheckReportsAForcedAndAnOptionalNewerVersion()
    {
        // The running version is 1.2.0; this HttpClient has no base address, yet the request
        // recorded below reaches the listener through the session's server URL.
        var checker = new UpdateChecker(new HttpClient(), Session, new Uri("https://example.com/download"), new Version(1, 2, 0), "1.2.0");

        // A "v" prefix is dropped for display and the feedback group value is trimmed; a newer
        // version reports Preview whether forced or not, and an equal one reports Stable even with
        // ForceUpdate set.
        server.Answer = _ => (200, """{"LatestVersion":"v1.3.0","ForceUpdate":true,"QqGroup":" 123 "}""", null);
        var forced = await checker.CheckForUpdatesAsync(CancellationToken.None);
        Assert.Equal(ChannelKind.Preview, forced.Status);
        Assert.True(forced.Update!.ForceUpdate);
        Assert.Equal("1.3.0", forced.Update.DisplayVersion);
        Assert.Equal("123", checker.FeedbackChannels.QqGroup);
        Assert.Equal($"GET {ClientInvariantResourceRuntime.Get(1528761423)} Bearer access-1", server.Requests[0]);

        server.Answer = _ => (200, """{"LatestVersion":"1.2.1","ForceUpdate":false}""", null);
        var optional = await checker.CheckForUpdatesAsync(CancellationToken.None);
        Assert.Equal(ChannelKind.Preview, optional.Status);
        Assert.False(optional.Update!.ForceUpdate);

        server.Answer = _ => (200, """{"LatestVersion":"1.2.0","ForceUpdate":true}""", null);
        Assert.Equal(ChannelKind.Stable, (await checker.CheckForUpdatesAsync(CancellationToken.None)).Status);
    }

    [Fact]
    public async Task ProductEventsAreSentInBatchesAndFlushedOnDispose()
    {
        server.Answer = _ => (202, "", null);
        var installationId = Guid.NewGuid();
        var uploader = ProductEventUploader.Create(server.BaseUrl, installationId);

        // Exactly BatchSize events, so one batch is posted without waiting for dispose.
        for (var index = 0; index < ProductEventUploader.BatchSize; index++)
        {
            uploader.TrackEvent("app_started", null, new Dictionary<string, string> { ["index"] = index.ToString() });
        }

        // Waiting for the first post before tracking more keeps the split at BatchSize and 1;
        // DisposeAsync then flushes the last event.
        await server.WaitForAsync("POST " + ProductEventUploader.BatchPath);
        uploader.TrackEvent("app_closed", Guid.NewGuid(), null);
        await uploader.DisposeAsync();

        var batches = server.Bodies.Select(body => JsonNode.Parse(body)!).ToArray();
        Assert.Equal(new[] { ProductEventUploader.BatchSize, 1 }, batches.Select(batch => batch["events"]!.AsArray().Count));
        Assert.All(batches, batch => Assert.Equal(installationId.ToString(), (string?)batch["installationId"]));
        Assert.Equal("app_closed", (string?)batches[1]["events"]![0]!["eventName"]);
        // Product events go out without a bearer token.
        Assert.DoesNotContain(server.Requests, request => request.Contains("Bearer"));
    }

    [Fact]
    public void DisposeOnTheBlockedUiThreadStillPostsTheQueuedEvent()
    {
        server.Answer = _ => (202, "", null);
        var uploader = ProductEventUploader.Create(server.BaseUrl, Guid.NewGuid());
        uploader.TrackEvent("app_closed", null, null);

        // As App.OnExit: the UI thread blocks on the dispose, so nothing posted back to it can run.
        var closing = new Thread(() =>
        {
            // Every continuation that dispose posts back to this context is discarded, so a
            // dispose that relied on one would never finish and Join would time out.
            SynchronizationContext.SetSynchronizationContext(new BlockedThreadContext());
            uploader.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }) { IsBackground = true };
        closing.Start();

        Assert.True(closing.Join(TimeSpan.FromSeconds(10)), "dispose hung");
        Assert.Equal("app_closed", (string?)JsonNode.Parse(server.Bodies.Single())!["events"]![0]!["eventName"]);
    }

    [Fact]
    public async Task McpClientConfigIsWrittenForTheAccountsKey()
    {
        // GET returns one enabled key; any other method gets 500, so a request to create a key
        // would fail here.
        server.Answer = request => request.StartsWith("GET")
            ? (200, """[{"id":"6f1c5a52-3f7e-4b9a-9d3e-2a1b0c4d5e6f","name":"old","key":"zr-key-1","isEnabled":true,"createdAt":"2026-01-01T00:00:00Z"}]""", null)
            : (500, "", null);
        var installer = new McpClientInstaller();
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "mcp.json");
        // An existing file with an unrelated server and a legacy entry; the write keeps the first,
        // removes the legacy one and adds the zalvarel entry with the key header.
        File.WriteAllText(path, """{"mcpServers":{"other":{"url":"http://other"},"perfdog":{"url":"http://legacy"}}}""");
        var client = new ClientConfigTarget("cursor", 269949384, path, ExportTarget.Csv);

        var key = await installer.GetOrCreateApiKeyAsync(Session, CancellationToken.None);
        installer.WriteClientConfig(client, installer.BuildApiBaseUrl(Session), key);

        var servers = JsonNode.Parse(File.ReadAllText(path))!["mcpServers"]!;
        Assert.Equal("http://other", (string?)servers["other"]!["url"]);
        Assert.Null(servers["perfdog"]);
        Assert.Equal(installer.BuildApiBaseUrl(Session), (string?)servers["zalvarel"]!["url"]);
        Assert.Equal("zr-key-1", (string?)servers["zalvarel"]!["headers"]!["X-API-Key"]);
        Assert.True(installer.IsConfigured(client, installer.BuildApiBaseUrl(Session)));
    }

    // The context of a single UI thread that is blocked: what is posted to it never runs.
    private sealed class BlockedThreadContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback callback, object? state)
        {
        }
    }

    // Answers every request with Answer("METHOD /path"): status, body, optional Retry-After seconds.
    private sealed class Listener : IDisposable
    {
        private readonly HttpListener listener = new();

        public Listener()
        {
            // Binding port 0 yields a free port, which is released before HttpListener claims it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
            listener.Prefixes.Add(BaseUrl + "/");
            listener.Start();
            // Serves on the thread pool, one request at a time, until the listener closes.
            _ = Task.Run(ServeAsync);
        }

        public string BaseUrl { get; }

        /// <summary>
        /// Until a test sets it, every request gets 404 with an empty body.
        /// </summary>
        public Func<string, (int Status, string Body, string? RetryAfter)> Answer { get; set; } = _ => (404, "", null);

        /// <summary>
        /// Snapshots, so callers can enumerate while requests keep arriving.
        /// </summary>
        public List<string> Requests => [.. requests];

        /// <summary>
        /// Empty bodies, such as those of GET requests, are left out.
        /// </summary>
        public List<string> Bodies => [.. bodies.Where(body => body.Length > 0)];

        private readonly ConcurrentQueue<string> requests = new();
        private readonly ConcurrentQueue<string> bodies = new();

        public async Task WaitForAsync(string requestPrefix)
        {
            // Polls every 50 ms and fails the test after 10 seconds without a matching request.
            for (var waited = 0; !requests.Any(request => request.StartsWith(requestPrefix)); waited += 50)
            {
                Assert.True(waited < 10_000, "no request " + requestPrefix);
                await Task.Delay(50);
            }
        }

        private async Task ServeAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException)
                {
                    // Closing the listener makes the pending GetContextAsync throw, which ends the
                    // loop.
                    return;
                }

                var request = $"{context.Request.HttpMethod} {context.Request.Url!.AbsolutePath}";
                // The body is queued before the request line, so once WaitForAsync sees a request,
                // its body is already in Bodies.
                bodies.Enqueue(await new StreamReader(context.Request.InputStream).ReadToEndAsync());
                var (status, body, retryAfter) = Answer(request);
                // TrimEnd removes the trailing space left when there is no Authorization header.
                requests.Enqueue($"{request} {context.Request.Headers["Authorization"]}".TrimEnd());
                context.Response.StatusCode = status;
                if (retryAfter is not null)
                {
                    context.Response.Headers["Retry-After"] = retryAfter;
                }

                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        }

        public void Dispose() => listener.Close();
    }
}
