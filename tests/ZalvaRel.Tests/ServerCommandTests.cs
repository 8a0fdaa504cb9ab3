/*
 * Runs ZalvaRel.CLI.dll as a child process under a temporary HOME, XDG data directory and TMPDIR,
 * with the server URL in its environment, and asserts on the exit code and the JSON it prints.
 * ZalvaRel.StubServer.dll is started for each test, and its first stdout line is taken as its base
 * URL. Sign-in requests the authorize URL without following redirects and takes the code from the
 * callback query. That code goes back to the CLI or to AuthApiClient. Upload signs the CLI in and
 * then uploads through SessionUploader, so the reports commands find a report on the server.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Web;
using JsonContexts;
using SessionExport;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.Infrastructure.Auth;

namespace ZalvaRel.Tests;

// The command-line program run as a user runs it (its own process, HOME and config), against the stand-in server and
// the browser stand-in of stubs/, which this project copies beside itself.
public sealed class ServerCommandTests : IDisposable
{
    /// <summary>
    /// This is the HOME, config, data and TMPDIR for every CLI run, and it is deleted in Dispose.
    /// </summary>
    private readonly string home = Directory.CreateTempSubdirectory("zalvarel-cli-").FullName;
    /// <summary>
    /// The field is not readonly because ARefreshTokenTheServerRefusesSignsOut replaces the server
    /// with a new process on the same port.
    /// </summary>
    private Process server;
    private readonly string serverUrl;

    /// <summary>
    /// The server gets port argument 0, and the real address comes from the line it prints.
    /// </summary>
    public ServerCommandTests() => (server, serverUrl) = StartServer(0);

    public void Dispose()
    {
        server.Kill();
        server.WaitForExit();
        server.Dispose();
        Directory.Delete(home, true);
    }

    private static (Process, string) StartServer(int port)
    {
        var process = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "ZalvaRel.StubServer.dll"), port.ToString(CultureInfo.InvariantCulture)])
        {
            RedirectStandardOutput = true
        })!;
        // Blocks until the server prints its first line, which is taken as the base URL.
        return (process, process.StandardOutput.ReadLine()!);
    }

    // Runs the program with the server URL in its environment variable; returns the exit code and the JSON it printed.
    private (int Exit, JsonElement Json) Cli(params string[] args)
    {
        var info = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "ZalvaRel.CLI.dll"), .. args, "--config", Path.Combine(home, "config.json")])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        info.Environment["HOME"] = home;
        info.Environment["XDG_DATA_HOME"] = Path.Combine(home, "data");
        // With TMPDIR under HOME, the CLI's temporary files stay inside the directory that Dispose
        // removes.
        info.Environment["TMPDIR"] = home;
        info.Environment["PATH"] = Path.Combine(AppContext.BaseDirectory, "browser") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        info.Environment[ClientInvariantResourceRuntime.Get(1396672100)] = serverUrl;
        using var process = Process.Start(info)!;
        // stderr is drained asynchronously while stdout is read to its end, so neither pipe can
        // fill and block the CLI.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // When stdout is empty, the JSON is taken from stderr, where the CLI may print its error.
        return (process.ExitCode, JsonDocument.Parse(output.Length > 0 ? output : error.Result).RootElement.Clone());
    }

    private JsonElement Data(params string[] args)
    {
        var (exit, json) = Cli(args);
        // A non-zero exit fails the test with the printed JSON as the message.
        Assert.True(exit == 0, json.ToString());
        return json.GetProperty("data");
    }

    // What a browser opening the hosted login address ends on: the loopback callback with the code.
    private static Uri Callback(string authorizeUrl)
    {
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        // With redirects turned off, the first response's Location header is the callback address
        // with code and state. .Result blocks synchronously.
        return browser.GetAsync(authorizeUrl).Result.Headers.Location!;
    }

    private static string CodeOf(Uri callback) => HttpUtility.ParseQueryString(callback.Query)["code"]!;

    /// <summary>
    /// Two CLI calls: the first prints the authorize URL, and the code from its redirect is passed
    /// to the second.
    /// </summary>
    private JsonElement SignIn() => Data("auth", "authing", "--code", CodeOf(Callback(Data("auth", "authing").GetProperty("authorizeUrl").GetString()!)));

    // A sign-in as the desktop makes it, through 001's client, for the clients that take a session.
    private AuthenticatedSession Session()
    {
        // This must equal the callback address that the redirect leads to, the same one asserted
        // in AuthAuthingPrintsTheLoginAddressAndSignsInWithTheCodeItLeadsTo.
        const string redirectUri = "http://127.0.0.1:38965/authing/callback/";
        var api = new AuthApiClient();
        var code = CodeOf(Callback(api.GetAuthingAuthorizeUrlAsync(serverUrl, redirectUri, "state-1", CancellationToken.None).Result));
        // The code is exchanged for tokens with the same redirect URI, and the profile is then
        // fetched with the access token.
        var tokens = api.LoginWithAuthingAuthorizationCodeAsync(serverUrl, code, redirectUri, CancellationToken.None).Result;
        return new AuthenticatedSession(serverUrl, tokens, api.GetCurrentUserAsync(serverUrl, tokens.AccessToken, CancellationToken.None).Result);
    }

    // `upload session` builds its request with the desktop's chart view models (SessionReportBuilder), which load WPF:
    // on Linux it stops at PresentationFramework, so the upload goes through the uploader the command calls, as the
    // same user, and the reports commands then find it.
    private string Upload()
    {
        // The CLI is signed in first so that the later reports commands run authenticated.
        SignIn();
        var request = SessionUploadTests.Request();
        return new SessionUploader().UploadSessionAsync(Session(), request, CancellationToken.None).Result.Id.ToString();
    }

    [Fact]
    public void AuthAuthingPrintsTheLoginAddressAndSignsInWithTheCodeItLeadsTo()
    {
        var authorizeUrl = Data("auth", "authing").GetProperty("authorizeUrl").GetString()!;
        var callback = Callback(authorizeUrl);
        Assert.Equal("http://127.0.0.1:38965/authing/callback/", callback.GetLeftPart(UriPartial.Path));
        // The state in the callback must equal the state in the authorize URL.
        Assert.Equal(HttpUtility.ParseQueryString(new Uri(authorizeUrl).Query)["state"], HttpUtility.ParseQueryString(callback.Query)["state"]);

        var signedIn = Data("auth", "authing", "--code", CodeOf(callback));
        Assert.Equal("user@example.com", signedIn.GetProperty("user").GetProperty("identifier").GetString());
        // Using the same code a second time fails with exit 2.
        Assert.Equal(2, Cli("auth", "authing", "--code", CodeOf(callback)).Exit);
    }

    [Fact]
    public void AuthLoginSignsInThroughTheBrowser()
    {
        var login = Data("auth", "login");
        Assert.Equal(ClientInvariantResourceRuntime.Get(1579413829), login.GetProperty("authMode").GetString());
        Assert.Equal("user@example.com", login.GetProperty("user").GetProperty("identifier").GetString());
        Assert.True(Data("auth", "status").GetProperty("authenticated").GetBoolean());
    }

    [Fact]
    public void AuthStatusIsSignedInUntilAuthLogout()
    {
        SignIn();
        var status = Data("auth", "status");
        Assert.True(status.GetProperty("authenticated").GetBoolean());
        Assert.Equal(serverUrl, status.GetProperty("serverApiBaseUrl").GetString());

        Assert.False(Data("auth", "logout").GetProperty("authenticated").GetBoolean());
        Assert.False(Data("auth", "status").GetProperty("authenticated").GetBoolean());
    }

    [Fact]
    public void DoctorReportsTheConfiguredServerAndTheSignIn()
    {
        Data("config", "set", "serverUrl", serverUrl);
        SignIn();
        var doctor = Cli("doctor").Json.GetProperty("data");
        Assert.Equal(ClientInvariantResourceRuntime.Get(1449858453), doctor.GetProperty("config").GetProperty("serverUrl").GetString());
        Assert.Equal(ClientInvariantResourceRuntime.Get(1583800331), doctor.GetProperty("auth").GetProperty("state").GetString());
        Assert.Equal("user@example.com", doctor.GetProperty("auth").GetProperty("user").GetString());
    }

    [Fact]
    public void AnUploadedSessionBecomesAReport()
    {
        var report = Data("reports", "get", "--id", Upload());
        Assert.Equal("com.example.game", report.GetProperty("package").GetString());
        Assert.Equal("Performance|FPS|FPS", report.GetProperty("report").GetProperty("metricKeys")[0].GetProperty("key").GetString());
    }

    [Fact]
    public void ReportsListShowsPinnedReportsUnlessAskedForAll()
    {
        var id = Upload();
        // A fresh upload is not pinned, so the default list is empty until --pinned false is
        // given.
        Assert.Empty(Data("reports", "list").GetProperty("items").EnumerateArray());
        Assert.Equal(id, Data("reports", "list", "--pinned", "false").GetProperty("items")[0].GetProperty("id").GetString());
    }

    [Fact]
    public void ReportsGetFetchesAnUploadedReportAndRefusesAnUnknownOne()
    {
        var id = Upload();
        Assert.Equal(id, Data("reports", "get", "--id", id).GetProperty("id").GetString());
        var (exit, json) = Cli("reports", "get", "--id", Guid.Empty.ToString());
        Assert.Equal(2, exit);
        Assert.Contains("does not exist", json.GetProperty("error").GetProperty("message").GetString());
    }

    [Fact]
    public void ReportsSharePinsTheReportToTheList()
    {
        var id = Upload();
        // Sharing for 7 days returns a non-null expiry and pins the report, which then heads the
        // default list.
        var share = Data("reports", "share", "--id", id, "--expires-in-days", "7");
        Assert.Equal(id, share.GetProperty("reportVersionIds")[0].GetString());
        Assert.Equal(ClientInvariantResourceRuntime.Get(1617304040), share.GetProperty("commentBody").GetString());
        Assert.NotEqual(JsonValueKind.Null, share.GetProperty("expiresAt").ValueKind);
        Assert.Equal(id, Data("reports", "list").GetProperty("items")[0].GetProperty("id").GetString());
    }

    [Fact]
    public void ARefreshTokenTheServerRefusesSignsOut()
    {
        SignIn();
        // The server is restarted on the same port, so the saved URL still reaches it, but the new
        // process refuses the stored refresh token.
        server.Kill();
        server.WaitForExit();
        server.Dispose();
        (server, _) = StartServer(new Uri(serverUrl).Port);

        // status then reports the user as signed out, and reports list exits with 2 and the
        // sign-in error text from the resource table.
        Assert.False(Data("auth", "status").GetProperty("authenticated").GetBoolean());
        var (exit, json) = Cli("reports", "list");
        Assert.Equal(2, exit);
        Assert.Equal(ClientTextResourceRuntime.GetSourceText(273207053), json.GetProperty("error").GetProperty("message").GetString());
    }

    [Fact]
    public async Task TheDesktopGetsItsMcpKeyAndTheUpdatePolicy()
    {
        var session = Session();
        var installer = new McpClientInstaller();
        var key = await installer.GetOrCreateApiKeyAsync(session, CancellationToken.None);
        // A second call returns the same key, so the key is created once and then reused.
        Assert.Equal(key, await installer.GetOrCreateApiKeyAsync(session, CancellationToken.None));

        // The update check uses the same server URL and session, and Stable is the status
        // expected.
        var update = await UpdateChecker.Create(serverUrl, session).CheckForUpdatesAsync(CancellationToken.None);
        Assert.Equal(ChannelKind.Stable, update.Status);
    }
}
