/*
 * Tests the session uploader against a one-request HttpListener on loopback. The first test checks
 * that the report is POSTed to the upload route with the session's bearer access token and a
 * camelCase JSON body, and that the server's id and upload time come back as the record. The
 * second checks that a refused upload throws with the response body as its message. Serve picks a
 * free port, starts the listener and returns a task that completes with what the single request
 * carried.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using JsonContexts;
using SessionExport;
using ZalvaRel.Infrastructure.Auth;

namespace ZalvaRel.Tests;

public class SessionUploadTests
{
    // A report of one sample, as SessionReportBuilder builds it.
    internal static SessionUploadRequest Request() => new SessionUploadRequest("level 1", "com.example.game", "level 1", "Android", "14", "1.2.3", "Pixel 8", "dev1",
        "Adreno 740", 2, 2, 59.25, 200, 12.25, 0, DateTimeOffset.UnixEpoch,
        [new MetricKey(0, "Performance|FPS|FPS", "Performance", "FPS", "FPS", null)],
        [new MetricSnapshot(1, new Dictionary<int, double> { [0] = 60 })],
        [new FrameTimeSample(1, 10, [166, 170])],
        new MetricSet([new Metric("fps.avg", "Average FPS", "FPS", 59.25)]),
        null);

    [Fact]
    public async Task TheUploaderPostsTheReportAndReturnsTheServerRecord()
    {
        // A fresh id, so the returned record can only match if it was read from the response.
        var recordId = Guid.NewGuid();
        var (baseUrl, received) = Serve(HttpStatusCode.OK, $"{{\"id\":\"{recordId}\",\"uploadedAt\":\"2026-12-10T18:06:00+00:00\"}}");
        var request = Request();

        var record = await new SessionUploader().UploadSessionAsync(Session(baseUrl), request, CancellationToken.None);

        Assert.Equal((recordId, new DateTimeOffset(2026, 12, 10, 18, 6, 0, TimeSpan.Zero)), (record.Id, record.UploadedAt));
        var (method, path, authorization, body) = await received;
        // The route is appended to the session's base URL, and the header carries the access
        // token, not the refresh token.
        Assert.Equal(("POST", "/api/reports/upload", "Bearer token-1"), (method, path, authorization));
        using var json = JsonDocument.Parse(body);
        Assert.Equal("level 1", json.RootElement.GetProperty("name").GetString());
        // Property names are camelCase, and the snapshot's integer dictionary key 0 is written as
        // the JSON property "0".
        Assert.Equal("Performance|FPS|FPS", json.RootElement.GetProperty("metricKeys")[0].GetProperty("key").GetString());
        Assert.Equal(60, json.RootElement.GetProperty("frames")[0].GetProperty("values").GetProperty("0").GetDouble());
        Assert.Equal(59.25, json.RootElement.GetProperty("performanceOverview").GetProperty("metrics")[0].GetProperty("value").GetDouble());
    }

    [Fact]
    public async Task ARefusedUploadThrowsWithTheServerMessage()
    {
        var (baseUrl, _) = Serve(HttpStatusCode.Forbidden, "sign in again");
        // A minimal request with nulls and empty lists; the result depends only on the 403
        // response.
        var request = new SessionUploadRequest("n", "p", "n", "Android", "14", "1", "d", "d", "g", 0, 0, null, null, null, null,
            DateTimeOffset.UnixEpoch, [], [], [], new MetricSet([]), null);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => new SessionUploader().UploadSessionAsync(Session(baseUrl), request, CancellationToken.None));

        // The plain-text body becomes the exception message word for word.
        Assert.Equal("sign in again", error.Message);
    }

    /// <summary>
    /// The base URL gets a trailing slash, and the access token expires an hour from now, so it has
    /// not expired when used.
    /// </summary>
    private static AuthenticatedSession Session(string baseUrl) => new(
        baseUrl + "/",
        new AuthTokenPair("token-1", DateTimeOffset.UtcNow.AddHours(1), "refresh-1", DateTimeOffset.UtcNow.AddDays(1)),
        new AuthUserProfile(Guid.NewGuid(), "ada", "Ada", null, null, false, DateTimeOffset.UtcNow));

    // A one-request HTTP server on a free loopback port: answers with the given status and body,
    // and hands back what it received.
    private static (string BaseUrl, Task<(string Method, string Path, string? Authorization, string Body)> Received) Serve(
        HttpStatusCode status, string responseBody)
    {
        // Binding port 0 makes the OS choose a free port; the probe is stopped at once so
        // HttpListener can bind the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var baseUrl = $"http://127.0.0.1:{port}";
        var listener = new HttpListener();
        // HttpListener prefixes must end with a slash.
        listener.Prefixes.Add(baseUrl + "/");
        listener.Start();
        return (baseUrl, Task.Run(async () =>
        {
            // The listener is disposed once its single request has been answered.
            using var _ = listener;
            var context = await listener.GetContextAsync();
            var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            context.Response.StatusCode = (int)status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(responseBody));
            context.Response.Close();
            return (context.Request.HttpMethod, context.Request.Url!.AbsolutePath, context.Request.Headers["Authorization"], body);
        }));
    }
}
