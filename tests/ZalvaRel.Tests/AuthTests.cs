/*
 * Exercises the auth session store, the session coordinator and the loopback callback listener
 * without a real server. Coordinator() wires an HttpClient to StubServer, whose lambda records
 * each request as a line in requests and answers with fixed JSON chosen by status and path.
 * Store() builds a new store over the same session file on each call, so any state carried between
 * a test's steps lives only in that file. MarkingProtector sits between the store and the file, so
 * tests can see exactly which token form was written.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using ZalvaRel.Infrastructure.Auth;

namespace ZalvaRel.Tests;

public sealed class AuthTests : IDisposable
{
    private const string Server = "http://auth.test";
    /// <summary>
    /// Each test instance gets its own temporary directory, deleted recursively in Dispose, so a
    /// saved session never carries into another test.
    /// </summary>
    private readonly string directory = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Lines of the form "METHOD pathAndQuery Authorization body"; a missing header leaves an empty
    /// field, which is why the expected lines contain two spaces.
    /// </summary>
    private readonly List<string> requests = [];

    public void Dispose() => Directory.Delete(directory, recursive: true);

    private string SessionPath => Path.Combine(directory, "auth", "session.json");

    /// <summary>
    /// A fresh store on each call, but with the same path and protector, so one store reads what
    /// another saved.
    /// </summary>
    private FileAuthSessionStore Store() => new(SessionPath, new MarkingProtector());

    private AuthSessionCoordinator Coordinator(HttpStatusCode status = HttpStatusCode.OK) => new(
        new AuthApiClient(new HttpClient(new StubServer(request =>
        {
            requests.Add($"{request.Method} {request.RequestUri!.PathAndQuery} {request.Headers.Authorization} {request.Content?.ReadAsStringAsync().Result}");
            // Any non-OK status gets an error body; otherwise /me gets a profile and every other
            // path gets a token pair with access-2 and refresh-2.
            var body = status != HttpStatusCode.OK ? """{"message":"refresh token revoked"}"""
                : request.RequestUri.AbsolutePath.EndsWith("/me") ? """{"userId":"6f1c5a52-3f7e-4b9a-9d3e-2a1b0c4d5e6f","identifier":"ana@example.com","displayName":"","isDisabled":false,"createdAtUtc":"2026-01-01T00:00:00Z"}"""
                : """{"userId":"6f1c5a52-3f7e-4b9a-9d3e-2a1b0c4d5e6f","identifier":"ana@example.com","displayName":"","accessToken":"access-2","accessTokenExpiresAt":"2030-01-01T00:00:00Z","refreshToken":"refresh-2","refreshTokenExpiresAt":"2030-02-01T00:00:00Z"}""";
            return new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        }))),
        Store());

    /// <summary>
    /// Seeds the file with "protected:refresh-1", the form MarkingProtector writes, so a restore
    /// unprotects it to refresh-1.
    /// </summary>
    private Task SaveSessionAsync(string server, DateTimeOffset refreshExpiresAt) => Store().SaveAsync(
        new PersistedAuthSession(server, "ana@example.com", "Ana", "protected:refresh-1", refreshExpiresAt, DateTimeOffset.UtcNow),
        CancellationToken.None);

    [Fact]
    public async Task SessionStoreKeepsTheRefreshTokenOnlyThroughTheProtectorAndClears()
    {
        var store = Store();
        var persisted = store.CreatePersistedSession(new AuthenticatedSession(
            Server,
            new AuthTokenPair("access-1", DateTimeOffset.UtcNow.AddHours(1), "refresh-1", DateTimeOffset.UtcNow.AddDays(30)),
            new AuthUserProfile(Guid.NewGuid(), "ana@example.com", "Ana", null, null, false, DateTimeOffset.UtcNow)));
        await store.SaveAsync(persisted, CancellationToken.None);

        Assert.Contains("protected:refresh-1", File.ReadAllText(SessionPath));
        var loaded = await store.LoadAsync(CancellationToken.None);
        Assert.Equal(persisted, loaded);
        // RestoreRefreshToken goes back through Unprotect, so the prefix added on save comes off
        // here.
        Assert.Equal("refresh-1", store.RestoreRefreshToken(loaded!));

        await store.ClearAsync(CancellationToken.None);
        Assert.Null(await store.LoadAsync(CancellationToken.None));
        Assert.False(File.Exists(SessionPath));
    }

    [Fact]
    public async Task RestoreRefreshesTheStoredTokenAndReadsTheUser()
    {
        // Saved with a trailing slash but restored for Server without one; the test expects the
        // two to match and the session to carry the requested form.
        await SaveSessionAsync(Server + "/", DateTimeOffset.UtcNow.AddDays(1));
        var coordinator = Coordinator();

        var session = await coordinator.TryRestoreAsync(Server);

        Assert.Equal(AuthSessionRestoreOutcome.Succeeded, coordinator.LastRestoreOutcome);
        Assert.Equal(Server, session!.ServerApiBaseUrl);
        Assert.Equal("ana@example.com", session.User.DisplayLabel);
        // The coordinator refreshes first and only then reads the profile with the new access
        // token.
        Assert.Equal(
            ["POST /api/auth/refresh  {\"RefreshToken\":\"refresh-1\"}", "GET /api/auth/me Bearer access-2 "],
            requests);
        // The rotated refresh token replaces the old one in the file.
        Assert.Equal("protected:refresh-2", (await Store().LoadAsync(CancellationToken.None))!.ProtectedRefreshToken);
    }

    [Fact]
    public async Task RestoreDropsAnExpiredSessionOneOfAnotherServerOrOneTheServerRefuses()
    {
        await SaveSessionAsync(Server, DateTimeOffset.UtcNow.AddMinutes(-1));
        var expired = Coordinator();
        Assert.Null(await expired.TryRestoreAsync());
        Assert.Equal(AuthSessionRestoreOutcome.ExpiredLocalSessionRemoved, expired.LastRestoreOutcome);

        await SaveSessionAsync(Server, DateTimeOffset.UtcNow.AddDays(1));
        var otherServer = Coordinator();
        Assert.Null(await otherServer.TryRestoreAsync("http://other.test"));
        Assert.Equal(AuthSessionRestoreOutcome.ServerMismatch, otherServer.LastRestoreOutcome);
        // The expired and mismatched cases are decided from the file alone, with no HTTP request.
        Assert.Empty(requests);

        await SaveSessionAsync(Server, DateTimeOffset.UtcNow.AddDays(1));
        var refused = Coordinator(HttpStatusCode.Unauthorized);
        Assert.Null(await refused.TryRestoreAsync(Server));
        Assert.Equal(AuthSessionRestoreOutcome.ApiRejected, refused.LastRestoreOutcome);
        // A refresh the server rejects also removes the stored session.
        Assert.Null(await Store().LoadAsync(CancellationToken.None));
    }

    [Fact]
    public async Task HostedLoginExchangesTheCallbackCodeAndKeepsTheSession()
    {
        var coordinator = Coordinator();

        var session = await coordinator.LoginWithHostedAuthingCodeAsync(Server, "code-1", persistSession: true);

        Assert.Equal("access-2", session.Tokens.AccessToken);
        Assert.Equal(
            "POST /api/auth/authing/exchange  {\"Code\":\"code-1\",\"RedirectUri\":\"http://127.0.0.1:38965/authing/callback/\"}",
            requests[0]);
        Assert.NotNull(await Store().LoadAsync(CancellationToken.None));
    }

    [Fact]
    public async Task LoopbackListenerHandsOverTheCodeAndStateOfTheCallback()
    {
        // Binding port 0 gets a free port from the OS; the probe is stopped so the listener can
        // take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        await using var listener = new AuthingLoopbackCallbackListener($"http://127.0.0.1:{port}/authing/callback/");
        listener.Start();

        using var response = await new HttpClient().GetAsync($"http://127.0.0.1:{port}/authing/callback/?code=c1&state=s1");
        var callback = await listener.WaitForCallbackAsync();

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(("c1", "s1"), (callback.Code, callback.State));
    }

    private sealed class MarkingProtector : ISecretProtector
    {
        public string? Protect(string? value) => "protected:" + value;

        /// <summary>
        /// Strips the prefix by its length without checking it, so only values from Protect
        /// round-trip.
        /// </summary>
        public string? Unprotect(string? protectedValue) => protectedValue!["protected:".Length..];
    }

    private sealed class StubServer(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(answer(request));
    }
}
