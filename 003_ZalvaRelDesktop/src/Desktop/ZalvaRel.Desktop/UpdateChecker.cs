/*
 * Checks a server for the latest client version and for feedback contact details, and opens a
 * download page in the browser. Create builds an instance with its own 15-second HttpClient, the
 * version read from the running executable and a checked download URL. CheckForUpdatesAsync
 * queries the server with the session's access token, stores the feedback channels and compares
 * the versions. Refresh opens the configured download page. Dispose releases the HttpClient only
 * when this instance owns it.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using JsonContexts;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.Desktop;
using ZalvaRel.Infrastructure.Auth;

namespace SessionExport;

internal sealed class UpdateChecker : IUpdateService, IDisposable
{
    private readonly HttpClient httpClient;
    /// <summary>
    /// Dispose releases the client only when this is true. Create passes true, while a client
    /// handed straight to the constructor stays with the caller.
    /// </summary>
    private readonly bool disposeHttpClient;
    private readonly AuthenticatedSession session;
    /// <summary>
    /// Null when the URL given to Create was blank, was not absolute, or was neither https nor http
    /// on a loopback host. Refresh then throws.
    /// </summary>
    private readonly Uri? configuredDownloadPageUri;
    private readonly Version currentVersion;
    private readonly string currentVersionText;
    /// <summary>
    /// Starts empty and is replaced on each successful server response, even one whose version then
    /// fails to parse.
    /// </summary>
    private FeedbackChannelInfo feedbackChannels = FeedbackChannelInfo.Empty;

    internal UpdateChecker(
        HttpClient httpClient,
        AuthenticatedSession session,
        Uri? downloadPageUri,
        Version currentVersion,
        string currentVersionText,
        bool disposeHttpClient = false)
    {
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        this.session = session ?? throw new ArgumentNullException(nameof(session));
        configuredDownloadPageUri = downloadPageUri;
        this.currentVersion = currentVersion ?? throw new ArgumentNullException(nameof(currentVersion));
        this.currentVersionText = currentVersionText;
        this.disposeHttpClient = disposeHttpClient;
    }

    public string CurrentVersion => currentVersionText;

    public FeedbackChannelInfo FeedbackChannels
    {
        get => feedbackChannels;
        private set => feedbackChannels = value;
    }

    internal static UpdateChecker Create(string downloadPageUrl, AuthenticatedSession session)
    {
        var version = GetCurrentVersion();
        return new UpdateChecker(
            new HttpClient { Timeout = TimeSpan.FromSeconds(15) },
            session,
            ResolveDownloadPageUri(downloadPageUrl),
            version,
            version.ToString(),
            disposeHttpClient: true);
    }

    /// <summary>
    /// Throws HttpRequestException on a non-success status and InvalidDataException on a null
    /// payload or an unparseable version. The cancellation token reaches both the send and the JSON
    /// read.
    /// </summary>
    public async Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken cancellationToken)
    {
        // The URL joins the normalized session base URL with a path from the resource table. The
        // scheme of the authorization header comes from the same table.
        using var request = new HttpRequestMessage(
            HttpMethod.Get,
            $"{AuthApiClient.NormalizeBaseUrl(session.ServerApiBaseUrl)}{ClientInvariantResourceRuntime.Get(1528761423)}");
        request.Headers.Authorization = new AuthenticationHeaderValue(
            ClientInvariantResourceRuntime.Get(1577035375),
            session.Tokens.AccessToken);
        using HttpResponseMessage response = await httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();

        await using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        ClientUpdatePolicyPayload? payload = await JsonSerializer.DeserializeAsync(
            stream,
            AppJsonContext.Default.ClientUpdatePolicyPayload,
            cancellationToken);
        if (payload is null)
        {
            throw new InvalidDataException();
        }

        // This is set before the version check, so the feedback links are kept even if the call
        // then throws.
        feedbackChannels = new FeedbackChannelInfo(
            ResolveFeedbackWeChatQrCodeUrl(payload.WeChatGroupQrCodeUrl),
            ResolveOptionalText(payload.QqGroup));

        if (!TryParseVersion(
                payload.LatestVersion,
                out Version latestVersion,
                out string normalizedLatestVersion))
        {
            throw new InvalidDataException();
        }

        var update = new UpdateInfo(
            latestVersion,
            normalizedLatestVersion,
            payload.ForceUpdate,
            configuredDownloadPageUri);
        // Only a strictly newer version carries update info. For example, latest 2.1 against
        // current 2.0.5 gives Preview with the update, while an equal or older version gives
        // Stable and null.
        return latestVersion > currentVersion
            ? new UpdateCheckResult(
                ChannelKind.Preview,
                CurrentVersion,
                update)
            : new UpdateCheckResult(
                ChannelKind.Stable,
                CurrentVersion,
                null);
    }

    public void Refresh()
    {
        if (configuredDownloadPageUri is null)
        {
            throw new InvalidOperationException();
        }

        // UseShellExecute hands the URL to the shell, so the handler registered for its scheme
        // opens it.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(configuredDownloadPageUri.AbsoluteUri)
        {
            UseShellExecute = true
        });
    }

    public void Dispose()
    {
        if (disposeHttpClient)
        {
            httpClient.Dispose();
        }
    }

    /// <summary>
    /// Strips whitespace and any leading v or V characters, then needs at least major.minor for
    /// Version.TryParse. For example, " v1.4.2 " gives version 1.4.2 and normalized text "1.4.2".
    /// Input "1" fails, leaving version 0.0 and the stripped text.
    /// </summary>
    internal static bool TryParseVersion(string? value, out Version version, out string normalizedVersion)
    {
        normalizedVersion = value?.Trim().TrimStart('v', 'V') ?? string.Empty;
        if (Version.TryParse(normalizedVersion, out Version? parsedVersion)
            && parsedVersion.Major >= 0
            && parsedVersion.Minor >= 0)
        {
            version = parsedVersion;
            normalizedVersion = parsedVersion.ToString();
            return true;
        }

        version = new Version(0, 0);
        return false;
    }

    /// <summary>
    /// Prefers the executable's file version. If the process path is blank or its file version does
    /// not parse, it falls back to the assembly version, then to 1.0.0.0.
    /// </summary>
    private static Version GetCurrentVersion()
    {
        string? processPath = Environment.ProcessPath;
        if (TryParseVersion(
            string.IsNullOrWhiteSpace(processPath)
                ? null
                : System.Diagnostics.FileVersionInfo.GetVersionInfo(processPath).FileVersion,
            out Version version,
            out _))
        {
            return version;
        }

        return typeof(UpdateChecker).Assembly.GetName().Version ?? new Version(1, 0, 0, 0);
    }

    /// <summary>
    /// Accepts only absolute https URLs, or http when the host is loopback, so a plain remote http
    /// link yields null.
    /// </summary>
    private static Uri? ResolveDownloadPageUri(string? downloadPageUrl)
    {
        if (string.IsNullOrWhiteSpace(downloadPageUrl)
            || !Uri.TryCreate(downloadPageUrl.Trim(), UriKind.Absolute, out Uri? uri)
            || (uri.Scheme != Uri.UriSchemeHttps
                && !(uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)))
        {
            return null;
        }

        return uri;
    }

    /// <summary>
    /// Keeps the QR code link only when it is absolute https. Null or malformed input gives null
    /// rather than throwing.
    /// </summary>
    private static Uri? ResolveFeedbackWeChatQrCodeUrl(string? url)
    {
        return Uri.TryCreate(url?.Trim(), UriKind.Absolute, out Uri? uri)
            && string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            ? uri
            : null;
    }

    /// <summary>
    /// Blank or whitespace text becomes null, and anything else is trimmed.
    /// </summary>
    private static string? ResolveOptionalText(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
