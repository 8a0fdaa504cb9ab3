/*
 * Sets up desktop AI clients to reach a remote tool server, both by fetching an API key and by
 * writing each client's config file. The server API is called through SendAsync, which signs each
 * request with the session's access token; GetOrCreateApiKeyAsync reuses the newest enabled key or
 * asks the server for a new one. WriteClientConfig then merges one server entry into a client's
 * file. JSON formats are parsed, patched under a format-specific section and rewritten. The Xml
 * format is handled as plain text with bracketed section headers, and only the managed section is
 * spliced in or out. IsConfigured checks the result with a plain substring test rather than by
 * parsing.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using App.Resources;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.Infrastructure.Auth;

namespace JsonContexts;

internal sealed class McpClientInstaller
{
    public const string CurrentToolsPackage = "zalvarel-mcp-tools";
    private const string LegacyToolsPackage = "perfdog-mcp-tools";
    private const string MarketingAppName = "Desktop MCP";
    /// <summary>
    /// Web defaults give camelCase property names; indentation keeps the rewritten user config
    /// files readable.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// Files are written as UTF-8 without a byte order mark, since a BOM at the start of a config
    /// file may break a parser that does not expect one.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);
    /// <summary>
    /// Either supplied by the caller or created in the constructor; this class never disposes it.
    /// </summary>
    private readonly HttpClient _client;
    /// <summary>
    /// One entry per supported client, built through the eleven-argument Client overload. Paths are
    /// resolved from special folders and environment variables once, when the instance is
    /// constructed, so later changes to them are not seen. The booleans are, in order: include
    /// enabled flag, include disabled flag, include auto-approve array, and remote server type.
    /// </summary>
    private readonly IReadOnlyList<ClientConfigTarget> _clients = new[]
    {
        Client(ClientInvariantResourceRuntime.Get(1632880096), 309656895, Path.Combine(UserProfile(), ClientInvariantResourceRuntime.Get(1658303009), ClientInvariantResourceRuntime.Get(1638482200), ClientInvariantResourceRuntime.Get(1349728137)), ExportTarget.Csv, ClientInvariantResourceRuntime.Get(1311088248), false, false, true, false, Ids(375486642, 363794889, 173889030, 164928569)),
        Client(ClientInvariantResourceRuntime.Get(1322172411), 269949384, Path.Combine(UserProfile(), ClientInvariantResourceRuntime.Get(1561373494), ClientInvariantResourceRuntime.Get(1404228341)), ExportTarget.Csv, StringTable.ResourceString343(), false, false, false, false, Ids(176345559, 401007314, 381140034, 301058289)),
        Client(ClientInvariantResourceRuntime.Get(1550317582), 133557152, Path.Combine(new[] { RoamingAppData(), ClientInvariantResourceRuntime.Get(1521042648), ClientInvariantResourceRuntime.Get(1541664808), ClientInvariantResourceRuntime.Get(1580772243), ClientInvariantResourceRuntime.Get(1626378429), ClientInvariantResourceRuntime.Get(1388894177), ClientInvariantResourceRuntime.Get(1411301072) }), ExportTarget.Csv, StringTable.ResourceString343(), false, false, true, true, Ids(159067568, 236435500, 163256398, 265519082, 460469626)),
        Client(ClientInvariantResourceRuntime.Get(1332799894), 378679312, Path.Combine(UserProfile(), ClientInvariantResourceRuntime.Get(1334685152)), ExportTarget.Csv, StringTable.ResourceString343(), false, false, false, false, Ids(119713875, 186836687, 410651131)),
        Client(ClientInvariantResourceRuntime.Get(1399058187), 343015863, Path.Combine(UserProfile(), ClientInvariantResourceRuntime.Get(1354360317), ClientInvariantResourceRuntime.Get(1305925047)), ExportTarget.Xml, StringTable.ResourceString343(), false, false, false, false, Ids(441514469, 451547237, 327131830)),
        Client(ClientInvariantResourceRuntime.Get(1534151665), 141823839, Path.Combine(UserProfile(), ClientInvariantResourceRuntime.Get(1431401762), ClientInvariantResourceRuntime.Get(1404228341)), ExportTarget.Csv, StringTable.ResourceString343(), false, false, false, false, Ids(171960637, 369585306, 205989628, 153858242)),
        Client(ClientInvariantResourceRuntime.Get(1499414934), 221353312, Path.Combine(UserProfile(), ClientInvariantResourceRuntime.Get(1658303009), ClientInvariantResourceRuntime.Get(1489480845)), ExportTarget.Html, ClientInvariantResourceRuntime.Get(1675637272), false, false, false, false, Ids(438914284, 118492956, 205989628, 180398901)),
        Client(ClientInvariantResourceRuntime.Get(1367394793), 355601519, Path.Combine(UserProfile(), ClientInvariantResourceRuntime.Get(1662842885), ClientInvariantResourceRuntime.Get(1543588534)), ExportTarget.Csv, StringTable.ResourceString343(), false, false, false, false, Ids(383424648, 263365711, 205989628, 192860924)),
        Client(ClientInvariantResourceRuntime.Get(1581585172), 258101017, Path.Combine(new[] { RoamingAppData(), ClientInvariantResourceRuntime.Get(1521042648), ClientInvariantResourceRuntime.Get(1541664808), ClientInvariantResourceRuntime.Get(1580772243), ClientInvariantResourceRuntime.Get(1632698383), ClientInvariantResourceRuntime.Get(1388894177), ClientInvariantResourceRuntime.Get(1428784563) }), ExportTarget.Csv, StringTable.ResourceString343(), false, false, false, false, Ids(120979385, 362159966, 357550053, 265519082, 460469626)),
        Client(ClientInvariantResourceRuntime.Get(1442164936), 300856116, Path.Combine(UserProfile(), ClientInvariantResourceRuntime.Get(1480488108), ClientInvariantResourceRuntime.Get(1388894177), ClientInvariantResourceRuntime.Get(1404228341)), ExportTarget.Csv, StringTable.ResourceString343(), false, false, true, false, Ids(223241706, 335191494, 205989628, 162163815)),
        Client(ClientInvariantResourceRuntime.Get(1342972453), 400483222, Path.Combine(ConfigHome(), ClientInvariantResourceRuntime.Get(1676769266), ClientInvariantResourceRuntime.Get(1667313846)), ExportTarget.Json, StringTable.ResourceString343(), true, true, false, false, Ids(324710060, 325247784, 132214865, 196307634)),
        Client(ClientInvariantResourceRuntime.Get(1689543334), 348578064, Path.Combine(UserProfile(), ClientInvariantResourceRuntime.Get(1566062220), ClientInvariantResourceRuntime.Get(1489480845)), ExportTarget.Csv, StringTable.ResourceString343(), false, false, false, false, Ids(165728656, 108293023, 439038060, 466309479, 200521112, 125712487)),
        Client(ClientInvariantResourceRuntime.Get(1589272762), 150250613, Path.Combine(LocalAppData(), ClientInvariantResourceRuntime.Get(1542782279), ClientInvariantResourceRuntime.Get(1615001280), ClientInvariantResourceRuntime.Get(1404228341)), ExportTarget.Text, StringTable.ResourceString343(), false, false, false, false, Ids(459395986, 269313976, 205989628, 304788172)),
        Client(ClientInvariantResourceRuntime.Get(1619118274), 245180631, Path.Combine(RoamingAppData(), ClientInvariantResourceRuntime.Get(1619118274), ClientInvariantResourceRuntime.Get(1404228341)), ExportTarget.Csv, StringTable.ResourceString343(), false, false, false, false, Ids(489387714, 447243109, 326066453, 237933847)),
        Client(ClientInvariantResourceRuntime.Get(1612390917), 462297731, Path.Combine(RoamingAppData(), ClientInvariantResourceRuntime.Get(1521042648), ClientInvariantResourceRuntime.Get(1541664808), ClientInvariantResourceRuntime.Get(1404228341)), ExportTarget.Text, StringTable.ResourceString343(), false, false, false, false, Ids(186343282, 269313976, 205989628, 226433254)),
        Client(ClientInvariantResourceRuntime.Get(1644595077), 493864861, Path.Combine(RoamingAppData(), ClientInvariantResourceRuntime.Get(1444087879), ClientInvariantResourceRuntime.Get(1541664808), ClientInvariantResourceRuntime.Get(1404228341)), ExportTarget.Text, StringTable.ResourceString343(), false, false, false, false, Ids(368785832, 269313976, 205989628, 211668949)),
        Client(ClientInvariantResourceRuntime.Get(1539263835), 148605539, Path.Combine(UserProfile(), ClientInvariantResourceRuntime.Get(1372595731), ClientInvariantResourceRuntime.Get(1320031366), ClientInvariantResourceRuntime.Get(1349728137)), ExportTarget.Csv, ClientInvariantResourceRuntime.Get(1311088248), false, false, true, false, Ids(232386988, 349275340, 205989628, 267805726))
    };

    /// <summary>
    /// Entries exposed through Tools; each pairs a resource-looked-up name with two numeric
    /// resource ids.
    /// </summary>
    private readonly IReadOnlyList<FormatInfo> _ideExtensions = new[]
    {
        new FormatInfo(ClientInvariantResourceRuntime.Get(1650578949), 443935211, 261357383),
        new FormatInfo(ClientInvariantResourceRuntime.Get(1419777726), 214724479, 261357383),
        new FormatInfo(ClientInvariantResourceRuntime.Get(1595608574), 428654352, 261357383),
        new FormatInfo(ClientInvariantResourceRuntime.Get(1413477078), 308876650, 261357383),
        new FormatInfo(ClientInvariantResourceRuntime.Get(1512976842), 166118877, 298735901),
        new FormatInfo(ClientInvariantResourceRuntime.Get(1458363901), 222199608, 298735901),
        new FormatInfo(ClientInvariantResourceRuntime.Get(1511781915), 287791467, 298735901),
        new FormatInfo(ClientInvariantResourceRuntime.Get(1307712789), 236856373, 298735901),
        new FormatInfo(ClientInvariantResourceRuntime.Get(1654507088), 462626101, 298735901),
        new FormatInfo(ClientInvariantResourceRuntime.Get(1415393322), 369501521, 219488987),
        new FormatInfo(ClientInvariantResourceRuntime.Get(1345769313), 197125478, 219488987),
        new FormatInfo(ClientInvariantResourceRuntime.Get(1499497843), 291295856, 486796257),
        new FormatInfo(ClientInvariantResourceRuntime.Get(1624438588), 197432093, 486796257),
        new FormatInfo(ClientInvariantResourceRuntime.Get(1374718922), 386895605, 486796257),
        new FormatInfo(ClientInvariantResourceRuntime.Get(1607583713), 307015603, 383260996)
    };

    /// <summary>
    /// A null argument makes the instance own a fresh HttpClient.
    /// </summary>
    public McpClientInstaller(HttpClient? httpClient = null)
    {
        _client = httpClient ?? new HttpClient();
    }

    public IReadOnlyList<ClientConfigTarget> Clients => _clients;
    public IReadOnlyList<FormatInfo> Tools => _ideExtensions;

    /// <summary>
    /// Normalizes the session's server base URL and appends a fixed resource path; the result is
    /// the URL that goes into client configs.
    /// </summary>
    public string BuildApiBaseUrl(AuthenticatedSession session)
    {
        return AuthApiClient.NormalizeBaseUrl(session.ServerApiBaseUrl) + ClientInvariantResourceRuntime.Get(1654496609);
    }

    /// <summary>
    /// The Xml format yields the text snippet that WriteTextConfiguration would insert. Every other
    /// format yields a complete JSON document whose format-chosen section holds just this server
    /// entry.
    /// </summary>
    public string BuildConfigJson(ClientConfigTarget client, string url, string apiKey)
    {
        if (client.Format != ExportTarget.Xml)
        {
            return BuildConfiguration(client, url, apiKey).ToJsonString(WriteOptions);
        }
        return TxtConfiguration(url, apiKey);
    }

    /// <summary>
    /// This is a substring test on the raw file, so it works for both the JSON and text layouts.
    /// The server name must match exactly, but the URL is compared ignoring case. It can report
    /// true even when the name and URL sit in unrelated parts of the file.
    /// </summary>
    public bool IsConfigured(ClientConfigTarget client, string expectedUrl)
    {
        if (!File.Exists(client.ConfigPath))
        {
            return false;
        }
        var json = File.ReadAllText(client.ConfigPath);
        return json.Contains(StringTable.ResourceString344(), StringComparison.Ordinal)
            && json.Contains(expectedUrl, StringComparison.OrdinalIgnoreCase);
    }

    public async Task<IReadOnlyList<ApiKeyEntry>> ListApiKeysAsync(AuthenticatedSession session, CancellationToken cancellationToken)
    {
        var keys = await SendAsync(session, HttpMethod.Get, ClientInvariantResourceRuntime.Get(1560859174), null, AppJsonContext.Default.McpKeyResponseArray, cancellationToken);
        // Materialized with ToArray so callers can enumerate the result more than once without
        // another request.
        return keys.Select(key => new ApiKeyEntry(key.Id, key.Name, key.Key, key.IsEnabled, key.CreatedAt, key.LastUsedAt)).ToArray();
    }

    /// <summary>
    /// Reuses a key where possible so that repeated installs do not pile up keys on the server.
    /// </summary>
    public async Task<string> GetOrCreateApiKeyAsync(AuthenticatedSession session, CancellationToken cancellationToken)
    {
        var keys = await ListApiKeysAsync(session, cancellationToken);
        // Disabled keys are ignored; among the enabled ones the most recently created wins. With
        // no enabled keys, this yields null and falls through to creation.
        var existing = keys.Where(key => key.IsEnabled).OrderByDescending(key => key.CreatedAt).FirstOrDefault();
        if (existing is not null)
        {
            return existing.Key;
        }

        // Creates a key under a fixed resource name. A non-success status or an empty body throws
        // from SendAsync.
        var created = await SendAsync(
            session,
            HttpMethod.Post,
            ClientInvariantResourceRuntime.Get(1560859174),
            JsonContent.Create(new NamedItem(StringTable.ResourceString670()), AppJsonContext.Default.McpKeyCreateRequest),
            AppJsonContext.Default.McpKeyResponse,
            cancellationToken);
        return created.Key;
    }

    /// <summary>
    /// Existing settings in the file are kept; only the managed server entry is replaced.
    /// </summary>
    public void WriteClientConfig(ClientConfigTarget client, string url, string apiKey)
    {
        // The client's folder may not exist yet on a fresh install. The null-forgiving operator
        // assumes ConfigPath always has a directory part, which the table's combined paths
        // provide.
        Directory.CreateDirectory(Path.GetDirectoryName(client.ConfigPath)!);
        if (client.Format == ExportTarget.Xml)
        {
            WriteTextConfiguration(client.ConfigPath, url, apiKey);
            return;
        }
        // A missing, blank or non-object file becomes an empty object. Malformed JSON throws from
        // JsonNode.Parse, and the file is then left untouched.
        var config = ReadConfig(client.ConfigPath);
        UpsertConfiguration(config, client, url, apiKey);
        File.WriteAllText(client.ConfigPath, config.ToJsonString(WriteOptions), Utf8NoBom);
    }

    /// <summary>
    /// Shows a config file's folder in the shell, creating the folder first so the open does not
    /// fail.
    /// </summary>
    public static void OpenContainingFolder(string path)
    {
        var directory = Path.GetDirectoryName(path);
        // A bare file name or a root path has no directory part, so nothing is opened.
        if (string.IsNullOrWhiteSpace(directory))
        {
            return;
        }

        Directory.CreateDirectory(directory);
        _ = Process.Start(new ProcessStartInfo { FileName = directory, UseShellExecute = true });
    }

    private static ClientConfigTarget Client(string displayName, int configPathTextId, string configPath, ExportTarget format)
    {
        return new ClientConfigTarget(displayName, configPathTextId, configPath, format, StringTable.ResourceString343(), false, false, false, false, null!);
    }

    /// <summary>
    /// Optional parameters let table rows state only what differs. A null step list becomes an
    /// empty array so consumers never see null.
    /// </summary>
    private static ClientConfigTarget Client(
        string displayName,
        int configPathTextId,
        string configPath,
        ExportTarget format,
        string urlPropertyName = "url",
        bool includeEnabledFlag = false,
        bool includeDisabledFlag = false,
        bool includeAutoApproveArray = false,
        bool remoteServerType = false,
        IReadOnlyList<int>? customInstallStepIds = null)
    {
        return new ClientConfigTarget(displayName, configPathTextId, configPath, format, urlPropertyName, includeEnabledFlag, includeDisabledFlag, includeAutoApproveArray, remoteServerType, customInstallStepIds ?? Array.Empty<int>());
    }

    private static IReadOnlyList<int> Ids(params int[] values) => values;

    private static string UserProfile() => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    private static string RoamingAppData() => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    private static string LocalAppData() => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>
    /// An environment variable overrides the location. When it is unset or only whitespace, the
    /// code falls back to a fixed folder under the user profile.
    /// </summary>
    private static string ConfigHome()
    {
        var configured = Environment.GetEnvironmentVariable(ClientInvariantResourceRuntime.Get(1620017920));
        return string.IsNullOrWhiteSpace(configured) ? Path.Combine(UserProfile(), ClientInvariantResourceRuntime.Get(1415989959)) : configured;
    }

    /// <summary>
    /// The section name here must stay in step with UpsertConfiguration. Otherwise the preview JSON
    /// and the written file would differ.
    /// </summary>
    private static JsonObject BuildConfiguration(ClientConfigTarget client, string url, string apiKey)
    {
        var server = BuildServerConfiguration(client, url, apiKey);
        // Json and Text formats each have their own section key. Every other format, including Csv
        // and Html, shares the default key.
        var sectionName = client.Format switch
        {
            ExportTarget.Json => ClientInvariantResourceRuntime.Get(1355610961),
            ExportTarget.Text => ClientInvariantResourceRuntime.Get(1470599755),
            _ => ClientInvariantResourceRuntime.Get(1387411514)
        };
        // Result shape: section key, then the server name, then the server object.
        return new JsonObject { [sectionName] = new JsonObject { [StringTable.ResourceString344()] = server } };
    }

    /// <summary>
    /// Shared by the preview and the upsert paths, so both emit identical server objects.
    /// </summary>
    private static JsonObject BuildServerConfiguration(ClientConfigTarget client, string url, string apiKey)
    {
        // A per-client flag chooses between two type values.
        var server = new JsonObject { [ClientInvariantResourceRuntime.Get(1404635145)] = client.RemoteServerType ? ClientInvariantResourceRuntime.Get(1385361616) : ClientInvariantResourceRuntime.Get(1623503282) };
        // Clients differ in what they call the URL property, so the name comes from the table
        // entry and defaults to "url".
        server[client.UrlPropertyName] = url;
        // The API key is nested inside its own object under a fixed key, not placed at the
        // server's top level.
        server[ClientInvariantResourceRuntime.Get(1328732505)] = new JsonObject { [ClientInvariantResourceRuntime.Get(1652714536)] = apiKey };
        // The enabled and disabled flags are independent, so a client can get both, as the
        // ConfigHome-based entry does.
        if (client.IncludeEnabledFlag) server[ClientInvariantResourceRuntime.Get(1371678281)] = true;
        if (client.IncludeDisabledFlag) server[ClientInvariantResourceRuntime.Get(1622851758)] = false;
        if (client.IncludeAutoApproveArray) server[ClientInvariantResourceRuntime.Get(1376476078)] = new JsonArray();
        return server;
    }

    /// <summary>
    /// Before the current server entry is set, an entry stored under a second server name is
    /// removed, so that entry never sits beside it. Sibling entries and other top-level keys are
    /// left alone.
    /// </summary>
    private static void UpsertConfiguration(JsonObject root, ClientConfigTarget client, string url, string apiKey)
    {
        var server = BuildServerConfiguration(client, url, apiKey);
        if (client.Format == ExportTarget.Json)
        {
            var section = Section(root, ClientInvariantResourceRuntime.Get(1355610961));
            section.Remove(StringTable.ResourceString345());
            section[StringTable.ResourceString344()] = server;
            return;
        }

        if (client.Format == ExportTarget.Text)
        {
            var settings = Section(root, ClientInvariantResourceRuntime.Get(1470599755));
            settings.Remove(StringTable.ResourceString345());
            settings[StringTable.ResourceString344()] = server;
            return;
        }

        var servers = Section(root, ClientInvariantResourceRuntime.Get(1387411514));
        servers.Remove(StringTable.ResourceString345());
        servers[StringTable.ResourceString344()] = server;
    }

    /// <summary>
    /// Returns the object under key, creating it when missing. A non-object value at that key, such
    /// as an array or string, is replaced and lost.
    /// </summary>
    private static JsonObject Section(JsonObject root, string key)
    {
        if (root[key] is JsonObject section)
        {
            return section;
        }

        section = new JsonObject();
        root[key] = section;
        return section;
    }

    private static JsonObject ReadConfig(string path)
    {
        if (!File.Exists(path))
        {
            return new JsonObject();
        }
        var text = File.ReadAllText(path);
        if (string.IsNullOrWhiteSpace(text))
        {
            return new JsonObject();
        }
        // A valid JSON root that is not an object, such as an array, is dropped here and would be
        // overwritten on save.
        return JsonNode.Parse(text) as JsonObject ?? new JsonObject();
    }

    /// <summary>
    /// Builds the managed text block by interleaving fixed resource fragments with the server name,
    /// URL and key. The invariant culture keeps formatting independent of the user's locale.
    /// </summary>
    private static string TxtConfiguration(string url, string? apiKey)
    {
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{StringTable.ResourceString346()}{StringTable.ResourceString344()}{StringTable.ResourceString347()}{url}{StringTable.ResourceString348()}{StringTable.ResourceString344()}{StringTable.ResourceString349()}{apiKey}{StringTable.ResourceString350()}");
    }

    /// <summary>
    /// Edits the file as text, not by parsing, so comments and layout outside the managed section
    /// survive.
    /// </summary>
    private static void WriteTextConfiguration(string path, string url, string? apiKey)
    {
        var source = File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        // The section under the second server name is removed first, mirroring the Remove call in
        // UpsertConfiguration.
        source = RemoveManagedSection(source, StringTable.ResourceString345());
        var managed = TxtConfiguration(url, apiKey);
        // Builds the header line that opens the managed section. The same format resource is used
        // in RemoveManagedSection, so both locate headers the same way.
        var field = string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1491606671), StringTable.ResourceString344());
        var fieldIndex = source.IndexOf(field, StringComparison.Ordinal);
        // With no existing header, the block is appended. Any prior content is right-trimmed and
        // followed by one blank line; an empty or whitespace-only file gets the block alone.
        if (fieldIndex < 0)
        {
            var prefix = string.IsNullOrWhiteSpace(source) ? string.Empty : source.TrimEnd() + Environment.NewLine + Environment.NewLine;
            File.WriteAllText(path, prefix + managed + Environment.NewLine, Utf8NoBom);
            return;
        }

        // The search starts just past the header text, so the header itself is not mistaken for
        // the start of the next section.
        var end = FindTextSectionEnd(source, fieldIndex + field.Length, field);
        // Replaces everything from the old header up to the next unrelated header, keeping the
        // text before and after. For example, with the header at 10 and the next foreign header at
        // 80, characters 10 to 79 are swapped for the new block.
        var updated = source[..fieldIndex] + managed + Environment.NewLine + source[end..];
        File.WriteAllText(path, updated, Utf8NoBom);
    }

    /// <summary>
    /// Returns the index where the section that starts with field ends. That is the first foreign
    /// header after start, or the end of the text.
    /// </summary>
    private static int FindTextSectionEnd(string source, int start, string field)
    {
        // The field is stripped of its closing brackets and a fixed suffix is appended. Headers
        // starting with this prefix count as part of the same section and are skipped over.
        var expectedParent = field.TrimEnd(']') + ClientInvariantResourceRuntime.Get(1397186897);
        for (var cursor = start; cursor < source.Length; cursor++)
        {
            // A '[' is treated as a header only at the start of a line, or at index 0. An indented
            // '[' or one inside a value is ignored.
            if (source[cursor] != '[' || (cursor > 0 && source[cursor - 1] != '\n' && source[cursor - 1] != '\r'))
            {
                continue;
            }

            var headerEnd = source.IndexOfAny(['\r', '\n'], cursor);
            var header = (headerEnd < 0 ? source[cursor..] : source[cursor..headerEnd]).Trim();
            // A repeat of the same header or a header under the expected prefix continues the
            // section. Any other header ends it at this cursor.
            if (!header.Equals(field, StringComparison.Ordinal) && !header.StartsWith(expectedParent, StringComparison.Ordinal))
            {
                return cursor;
            }
        }

        // No later foreign header means the section runs to the end of the file.
        return source.Length;
    }

    /// <summary>
    /// Cuts the header for serverName and everything up to the next foreign header. Text left
    /// untouched when the header is absent.
    /// </summary>
    private static string RemoveManagedSection(string source, string serverName)
    {
        var field = string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1491606671), serverName);
        var fieldIndex = source.IndexOf(field, StringComparison.Ordinal);
        if (fieldIndex < 0)
        {
            return source;
        }

        var end = FindTextSectionEnd(source, fieldIndex + field.Length, field);
        // Trailing whitespace is trimmed and one newline restored. If nothing else remains the
        // result is just a newline, which WriteTextConfiguration then treats as an empty file.
        return source.Remove(fieldIndex, end - fieldIndex).TrimEnd() + Environment.NewLine;
    }

    /// <summary>
    /// Central request helper: builds an absolute URL from the session's base, attaches the access
    /// token and decodes the JSON body through source-generated type info.
    /// </summary>
    private async Task<T> SendAsync<T>(
        AuthenticatedSession session,
        HttpMethod method,
        string relativePath,
        HttpContent? content,
        System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> responseTypeInfo,
        CancellationToken cancellationToken)
    {
        // Disposing the request also disposes any attached content, so callers pass content in and
        // do not dispose it themselves.
        using var request = new HttpRequestMessage(method, AuthApiClient.NormalizeBaseUrl(session.ServerApiBaseUrl) + relativePath);
        // The authorization scheme name comes from a resource; the token is the session's current
        // access token, with no refresh attempted here.
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(ClientInvariantResourceRuntime.Get(1577035375), session.Tokens.AccessToken);
        request.Content = content;
        using var response = await _client.SendAsync(request, cancellationToken);
        // Any non-success status throws HttpRequestException before the body is read.
        response.EnsureSuccessStatusCode();
        var value = await response.Content.ReadFromJsonAsync(responseTypeInfo, cancellationToken);
        // A body that deserializes to null, such as a literal null, is turned into an exception so
        // callers never receive null.
        return value ?? throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1624513932));
    }
}
