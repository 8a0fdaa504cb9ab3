// Stand-in for the ZalvaRel product server, for running the desktop and command-line programs where the real server
// cannot be reached. It keeps everything in memory and serves, under the catalog texts the programs use:
// - sign-in: the hosted login (its authorize page signs in a demo user at once and redirects to the program's loopback
//   callback with a code and the state it was given), code exchange, refresh, current user, logout, password,
//   phone-code and email routes;
// - uploaded sessions as reports: stored, listed, fetched by id and shared;
// - MCP keys, product event batches and the update policy;
// - the licence side, which always refuses: no active entitlement, and sampling admission is refused.
// Start: dotnet ZalvaRel.StubServer.dll [port]  (port 0 or none: a free one); the first line printed is the base URL.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.StubServer;

internal static class Program
{
    public static async Task Main(string[] args)
    {
        static string R(int id) => ClientInvariantResourceRuntime.Get(id);
        static string RouteOf(int id) => string.Format(CultureInfo.InvariantCulture, R(id), "{id}");
        // Hex, as a real code is: a code that began with - would read as an option on the command line (auth authing --code).
        static string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        static IResult Error(int status, string message) => Results.Json(new { message }, statusCode: status);

        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(string.Format(CultureInfo.InvariantCulture, "http://127.0.0.1:{0}", args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 0));
        var app = builder.Build();

        var users = new ConcurrentDictionary<string, User>(StringComparer.OrdinalIgnoreCase);
        var demoUser = users.GetOrAdd("user@example.com", id => new User(Guid.NewGuid(), id, "Demo User", id, null, null, DateTimeOffset.UtcNow));
        var accessTokens = new ConcurrentDictionary<string, (Guid UserId, DateTimeOffset ExpiresAt)>();
        var refreshTokens = new ConcurrentDictionary<string, (Guid UserId, DateTimeOffset ExpiresAt)>();
        var authorizationCodes = new ConcurrentDictionary<string, (Guid UserId, string RedirectUri)>();
        var phoneCodes = new ConcurrentDictionary<string, string>();
        var reports = new ConcurrentDictionary<Guid, Report>();
        var mcpKeys = new ConcurrentDictionary<Guid, (Guid UserId, McpKey Key)>();

        object IssueTokens(User user)
        {
            var now = DateTimeOffset.UtcNow;
            var access = NewToken();
            var refresh = NewToken();
            accessTokens[access] = (user.UserId, now.AddHours(1));
            refreshTokens[refresh] = (user.UserId, now.AddDays(30));
            return new
            {
                userId = user.UserId,
                identifier = user.Identifier,
                displayName = user.DisplayName,
                accessToken = access,
                accessTokenExpiresAt = now.AddHours(1),
                refreshToken = refresh,
                refreshTokenExpiresAt = now.AddDays(30)
            };
        }

        User? UserOf(HttpContext context)
        {
            var header = context.Request.Headers.Authorization.ToString();
            var scheme = R(1577035375) + " ";
            return header.StartsWith(scheme, StringComparison.OrdinalIgnoreCase)
                && accessTokens.TryGetValue(header[scheme.Length..].Trim(), out var token)
                && token.ExpiresAt > DateTimeOffset.UtcNow
                ? users.Values.FirstOrDefault(user => user.UserId == token.UserId)
                : null;
        }

        string BaseUrl(HttpContext context) => context.Request.Scheme + "://" + context.Request.Host;

        // Sign-in.
        app.MapPost(R(1603106954), (RegisterRequest request) =>
        {
            var identifier = request.Email ?? request.PhoneNumber;
            if (string.IsNullOrWhiteSpace(identifier) || string.IsNullOrWhiteSpace(request.Password))
            {
                return Error(400, "Email and password are required.");
            }

            var user = new User(Guid.NewGuid(), identifier, request.DisplayName ?? identifier, request.Email, request.PhoneNumber, request.Password, DateTimeOffset.UtcNow);
            return users.TryAdd(identifier, user) ? Results.Ok(IssueTokens(user)) : Error(409, "An account with this identifier already exists.");
        });
        app.MapPost(R(1480996986), (LoginRequest request) =>
            users.TryGetValue(request.Identifier ?? string.Empty, out var user) && user.Password is not null && user.Password == request.Password
                ? Results.Ok(IssueTokens(user))
                : Error(401, "The identifier or password is wrong."));
        app.MapGet(R(1530056942), (HttpContext context, string redirectUri, string state) =>
            Results.Ok(new { authorizeUrl = BaseUrl(context) + "/authing/authorize?redirectUri=" + Uri.EscapeDataString(redirectUri) + "&state=" + Uri.EscapeDataString(state) }));
        app.MapGet("/authing/authorize", (string redirectUri, string state) =>
        {
            var code = NewToken();
            authorizationCodes[code] = (demoUser.UserId, redirectUri);
            return Results.Redirect(redirectUri + (redirectUri.Contains('?') ? "&" : "?") + R(1608886307) + "=" + Uri.EscapeDataString(code) + "&" + R(1441308328) + "=" + Uri.EscapeDataString(state));
        });
        app.MapPost(R(1331243800), (CodeExchangeRequest request) =>
            authorizationCodes.TryRemove(request.Code ?? string.Empty, out var grant) && grant.RedirectUri == request.RedirectUri
                ? Results.Ok(IssueTokens(users.Values.First(user => user.UserId == grant.UserId)))
                : Error(400, "The authorization code is invalid or was already used."));
        app.MapGet(R(1684339333), (HttpContext context, string redirectUri) =>
            Results.Ok(new { logoutUrl = BaseUrl(context) + "/authing/logout?redirectUri=" + Uri.EscapeDataString(redirectUri) }));
        app.MapGet("/authing/logout", (string redirectUri) => Results.Redirect(redirectUri));
        // The code is printed to the console instead of going out by SMS; the verification route
        // below only accepts it after reading it from there.
        app.MapPost(R(1536318347), (PhoneRequest request) =>
        {
            var code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString(CultureInfo.InvariantCulture);
            phoneCodes[request.PhoneNumber ?? string.Empty] = code;
            Console.WriteLine("SMS code for " + request.PhoneNumber + ": " + code);
            return Results.NoContent();
        });
        app.MapPost(R(1521142460), (EmailRequest request) =>
        {
            // Nothing is sent or stored here; the console line takes the place of the email.
            Console.WriteLine("Verification email sent to " + request.Email);
            return Results.NoContent();
        });
        app.MapPost(R(1449816718), (PhoneRequest request) =>
        {
            var phoneNumber = request.PhoneNumber ?? string.Empty;
            if (!phoneCodes.TryGetValue(phoneNumber, out var code) || code != request.Code || !phoneCodes.TryRemove(phoneNumber, out _))
            {
                return Error(401, "The verification code is wrong or has expired.");
            }

            return Results.Ok(IssueTokens(users.GetOrAdd(phoneNumber, id => new User(Guid.NewGuid(), id, id, null, id, null, DateTimeOffset.UtcNow))));
        });
        app.MapPost(R(1460998264), (RefreshRequest request) =>
            refreshTokens.TryRemove(request.RefreshToken ?? string.Empty, out var token) && token.ExpiresAt > DateTimeOffset.UtcNow
                ? Results.Ok(IssueTokens(users.Values.First(user => user.UserId == token.UserId)))
                : Error(401, "The refresh token is invalid or has expired."));
        app.MapPost(R(1498513450), (RefreshRequest request) =>
            refreshTokens.TryRemove(request.RefreshToken ?? string.Empty, out _) ? Results.NoContent() : Error(401, "The refresh token is invalid or has expired."));
        app.MapGet(R(1427045624), (HttpContext context) => UserOf(context) is { } user
            ? Results.Ok(new { userId = user.UserId, identifier = user.Identifier, displayName = user.DisplayName, email = user.Email, phoneNumber = user.PhoneNumber, isDisabled = false, createdAtUtc = user.CreatedAtUtc })
            : Error(401, "Sign in first."));

        // Uploaded sessions and reports.
        app.MapPost(R(1617898543), (HttpContext context, JsonElement body) =>
        {
            if (UserOf(context) is not { } user)
            {
                return Error(401, "Sign in first.");
            }

            string? Text(string name) => body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
            var report = new Report(Guid.NewGuid(), user.UserId, DateTimeOffset.UtcNow, Text("name"), Text("platform"), Text("targetPackage"), Text("deviceName"), body.Clone());
            reports[report.Id] = report;
            return Results.Ok(new { id = report.Id, uploadedAt = report.UploadedAt });
        });
        app.MapGet(R(1643865013), (HttpContext context) =>
        {
            if (UserOf(context) is not { } user)
            {
                return Error(401, "Sign in first.");
            }

            var query = context.Request.Query;
            bool Matches(string? value, int key) => string.IsNullOrEmpty(query[R(key)]) || (value ?? string.Empty).Contains(query[R(key)].ToString(), StringComparison.OrdinalIgnoreCase);
            var pinnedOnly = bool.TryParse(query[R(1609687721)], out var pinned) && pinned;
            var page = int.TryParse(query[R(1579128211)], out var p) && p > 0 ? p : 1;
            var pageSize = int.TryParse(query[R(1598446559)], out var s) && s > 0 ? s : 20;
            var found = reports.Values
                .Where(report => report.UserId == user.UserId && (!pinnedOnly || report.Pinned))
                .Where(report => Matches(report.Name, 1327165324) && Matches(report.Platform, 1505161374) && Matches(report.TargetPackage, 1593337930) && Matches(report.DeviceName, 1402843398))
                .OrderByDescending(report => report.UploadedAt)
                .ToList();
            return Results.Ok(new
            {
                items = found.Skip((page - 1) * pageSize).Take(pageSize).Select(report => report.Summary()),
                totalCount = found.Count,
                page,
                pageSize
            });
        });
        app.MapGet(RouteOf(1309132242), (HttpContext context, Guid id) =>
            UserOf(context) is not { } user ? Error(401, "Sign in first.")
            : reports.TryGetValue(id, out var report) && report.UserId == user.UserId ? Results.Ok(report.Detail())
            : Error(404, "The report does not exist."));
        app.MapPost(R(1321969847), (HttpContext context, ShareRequest request) =>
        {
            if (UserOf(context) is not { } user)
            {
                return Error(401, "Sign in first.");
            }

            var versions = request.ReportVersionIDs ?? [];
            if (versions.Length == 0 || versions.Any(id => !reports.TryGetValue(id, out var report) || report.UserId != user.UserId))
            {
                return Error(404, "The report does not exist.");
            }

            if (request.ExpiresInDays is <= 0)
            {
                return Error(400, "expiresInDays must be positive.");
            }

            foreach (var id in versions)
            {
                reports[id] = reports[id] with { Pinned = reports[id].Pinned || request.PinToReportList, VisibleOnProfile = reports[id].VisibleOnProfile || request.IsVisibleOnProfile };
            }

            var shareId = Guid.NewGuid();
            var share = new
            {
                id = shareId,
                commentBody = request.CommentBody,
                reportVersionIds = versions,
                pinToReportList = request.PinToReportList,
                isVisibleOnProfile = request.IsVisibleOnProfile,
                hasPassword = !string.IsNullOrEmpty(request.Password),
                createdAt = DateTimeOffset.UtcNow,
                expiresAt = request.ExpiresInDays is { } days ? DateTimeOffset.UtcNow.AddDays(days) : (DateTimeOffset?)null
            };
            return Results.Ok(share);
        });

        // MCP keys, product events and the update policy.
        app.MapGet(R(1560859174), (HttpContext context) =>
            UserOf(context) is { } user ? Results.Ok(mcpKeys.Values.Where(entry => entry.UserId == user.UserId).Select(entry => entry.Key)) : Error(401, "Sign in first."));
        app.MapPost(R(1560859174), (HttpContext context, NameRequest request) =>
        {
            if (UserOf(context) is not { } user)
            {
                return Error(401, "Sign in first.");
            }

            var key = new McpKey(Guid.NewGuid(), string.IsNullOrWhiteSpace(request.Name) ? "MCP" : request.Name, "zr_" + NewToken(), true, DateTimeOffset.UtcNow, null);
            mcpKeys[key.Id] = (user.UserId, key);
            return Results.Ok(key);
        });
        // Same path as ProductEventUploader.BatchPath (003); events are posted before sign-in too.
        app.MapPost("/api/product-events/batch", (JsonElement batch) =>
        {
            var count = batch.TryGetProperty("events", out var events) && events.ValueKind == JsonValueKind.Array ? events.GetArrayLength() : 0;
            Console.WriteLine(count.ToString(CultureInfo.InvariantCulture) + " product events received");
            return Results.Accepted(value: new { accepted = count });
        });
        // ClientUpdatePolicyPayload keeps its PascalCase names; the version the programs build with (1.0.0), no forced update.
        app.MapGet(R(1528761423), () => Results.Json(new Dictionary<string, object?>
        {
            ["LatestVersion"] = "1.0.0",
            ["ForceUpdate"] = false,
            ["WeChatGroupQrCodeUrl"] = null,
            ["QqGroup"] = null
        }));

        // The licence side: no entitlement, no free-access window, and every sampling admission is refused.
        app.MapGet(R(1627583918), (HttpContext context) => UserOf(context) is null
            ? Error(401, "Sign in first.")
            : Results.Ok(new { serverTime = DateTimeOffset.UtcNow, remainingSeconds = 0, freeAccess = new { startsAt = (DateTimeOffset?)null, endsAt = (DateTimeOffset?)null }, activeEntitlement = (object?)null, subscriptions = Array.Empty<object>() }));
        app.MapPost(R(1434336810), (HttpContext context) =>
        {
            if (UserOf(context) is null)
            {
                return Error(401, "Sign in first.");
            }

            context.Response.Headers.RetryAfter = "60";
            return Results.Json(new { code = R(1343370369), activeCount = 0, maximum = 0, retryAfterSeconds = 60 }, statusCode: 429);
        });
        // No admission is ever granted, so any id given to the two admission routes gives 404.
        app.MapPost(RouteOf(1617143165), (Guid id) => Error(404, "The admission does not exist."));
        app.MapPost(RouteOf(1407949325), (Guid id) => Error(404, "The admission does not exist."));

        await app.StartAsync();
        Console.WriteLine(app.Urls.First());
        await app.WaitForShutdownAsync();
    }
}

internal sealed record User(Guid UserId, string Identifier, string DisplayName, string? Email, string? PhoneNumber, string? Password, DateTimeOffset CreatedAtUtc);

internal sealed record Report(Guid Id, Guid UserId, DateTimeOffset UploadedAt, string? Name, string? Platform, string? TargetPackage, string? DeviceName, JsonElement Body, bool Pinned = false, bool VisibleOnProfile = false)
{
    public object Summary() => new { id = Id, name = Name, platform = Platform, package = TargetPackage, deviceName = DeviceName, uploadedAt = UploadedAt, pinned = Pinned, isVisibleOnProfile = VisibleOnProfile };

    public object Detail() => new { id = Id, name = Name, platform = Platform, package = TargetPackage, deviceName = DeviceName, uploadedAt = UploadedAt, pinned = Pinned, isVisibleOnProfile = VisibleOnProfile, report = Body };
}

internal sealed record McpKey(Guid Id, string Name, string Key, bool IsEnabled, DateTimeOffset CreatedAt, DateTimeOffset? LastUsedAt);

internal sealed record RegisterRequest(string? Email, string? PhoneNumber, string? Password, string? DisplayName);

internal sealed record LoginRequest(string? Identifier, string? Password);

internal sealed record CodeExchangeRequest(string? Code, string? RedirectUri);

internal sealed record PhoneRequest(string? PhoneNumber, string? Code);

internal sealed record EmailRequest(string? Email);

internal sealed record RefreshRequest(string? RefreshToken);

internal sealed record NameRequest(string? Name);

internal sealed record ShareRequest(string? CommentBody, Guid[]? ReportVersionIDs, bool PinToReportList, bool IsVisibleOnProfile, int? ExpiresInDays, string? Password);
