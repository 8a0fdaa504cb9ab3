/*
 * Runs a command-line front end that turns parsed arguments into one handler call and prints each
 * result as an `ok`/`command`/`data` envelope in the chosen output format, or an error envelope on
 * standard error. RunAsync dispatches on the first positional and, for most arms, the second, and
 * maps exception types to exit codes. Device and collection work goes through a fresh automation
 * host per command. Most handlers first restore a stored login session. A session started in one
 * process records its process id and state in a state file. A later `session stop` call in another
 * process writes a stop-request file for that id, which the first process polls for.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Text.Json;
using b;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.Desktop;
using SessionExport;
using ZalvaRel.CLI;
using global::ZalvaRel.Application.Sessions;
using ZalvaRel.Automation;
using ZalvaRel.Contracts.Devices;
using ZalvaRel.Contracts.Messages;
using ZalvaRel.Infrastructure.Auth;
using ZalvaRel.Infrastructure.Rendering;
using ZalvaRel.Infrastructure.Tooling;

internal sealed class ZalvaRelCli
{
    /// <summary>
    /// Web defaults give camelCase names; indentation makes JSON output multi-line. Fail,
    /// WriteTable and request bodies also use these options. Jsonl output builds its own
    /// non-indented options instead.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>
    /// The fields must be set in this order: the config store needs the parsed config path, and the
    /// session state store needs the config store's state path.
    /// </summary>
    private readonly CliArguments args;
    private readonly CliConfigStore configStore;
    private readonly CliSessionStateStore sessionStateStore;
    
    public ZalvaRelCli(string[] args)
    {
        this.args = CliArguments.Parse(args);
        configStore = new CliConfigStore(this.args.ConfigPath);
        sessionStateStore = new CliSessionStateStore(configStore.StatePath);
    }

    /// <summary>
    /// Returns the process exit code. 0 is success. 1 means bad arguments or an unknown command. 2
    /// means an operation failed or Doctor found device issues. 4 means a capture ended with an
    /// error.
    /// </summary>
    public async Task<int> RunAsync()
    {
        // Captured before the try block so every catch can still name the command in its error
        // envelope.
        var commandText = args.CommandText;
        try
        {
            // No positionals, or either of two flags, prints a localized text and returns 0 before
            // any command matching happens.
            if (args.Positionals.Count == 0 || args.HasFlag(ClientInvariantResourceRuntime.Get(1534774731)) || args.HasFlag(ClientInvariantResourceRuntime.Get(1370618222)))
            {
                WriteText(JsonContexts.Localizer.Service.Get(341554887));
                return 0;
            }

            // Arms are tried top to bottom. Most match a command value plus a subcommand taken
            // from the second positional. Two different command values both reach SessionSave.
            // Anything unmatched falls to the last arm, which fails with exit code 1.
            return args.Positionals[0] switch
            {
                var c when c == ak.ch.aF() => Doctor(),
                var c when c == ak.ch.af() && args.At(1) == ClientInvariantResourceRuntime.Get(1351371273) => ConfigShow(),
                var c when c == ak.ch.af() && args.At(1) == ClientInvariantResourceRuntime.Get(1369683623) => ConfigSet(),
                var c when c == ak.ch.aH() && args.At(1) == ClientInvariantResourceRuntime.Get(1613042152) => await AuthStatusAsync(),
                var c when c == ak.ch.aH() && args.At(1) == ClientInvariantResourceRuntime.Get(1614466439) => await AuthLoginAsync(),
                var c when c == ak.ch.aH() && args.At(1) == ClientInvariantResourceRuntime.Get(1659985258) => await AuthLoginAuthingAsync(),
                var c when c == ak.ch.aH() && args.At(1) == ClientInvariantResourceRuntime.Get(1618706402) => await AuthLogoutAsync(),
                var c when c == ak.ch.ah() && args.At(1) == ClientInvariantResourceRuntime.Get(1448357961) => DevicesList(),
                var c when c == ak.ch.ah() && args.At(1) == ClientInvariantResourceRuntime.Get(1539519341) => DevicesInfo(),
                var c when c == ak.ch.aJ() && args.At(1) == ClientInvariantResourceRuntime.Get(1448357961) => PackagesList(),
                var c when c == ak.ch.aj() && args.At(1) == ClientInvariantResourceRuntime.Get(1680201036) => CapabilityProbe(),
                var c when c == ak.ch.aI() && args.At(1) == ClientInvariantResourceRuntime.Get(1329768357) => await SessionStartAsync(),
                var c when c == ak.ch.aI() && args.At(1) == ClientInvariantResourceRuntime.Get(1602255820) => SessionStop(),
                var c when c == ak.ch.aI() && args.At(1) == ClientInvariantResourceRuntime.Get(1613042152) => SessionStatus(),
                var c when c == ak.ch.aI() && args.At(1) == ClientInvariantResourceRuntime.Get(1527078644) => SessionScreenshot(),
                var c when c == ak.ch.aI() && args.At(1) == ClientInvariantResourceRuntime.Get(1519750449) => SessionSave(),
                var c when c == ak.ch.aG() && args.At(1) == ClientInvariantResourceRuntime.Get(1521249385) => SessionSave(),
                var c when c == ak.ch.ag() && args.At(1) == ClientInvariantResourceRuntime.Get(1521249385) => await UploadSessionAsync(),
                var c when c == ak.ch.ai() && args.At(1) == ClientInvariantResourceRuntime.Get(1448357961) => await ReportsListAsync(),
                var c when c == ak.ch.ai() && args.At(1) == ClientInvariantResourceRuntime.Get(1451231337) => await ReportsGetAsync(),
                var c when c == ak.ch.ai() && args.At(1) == ClientInvariantResourceRuntime.Get(1635556589) => await ReportsShareAsync(),
                var d => Fail(commandText, ClientInvariantResourceRuntime.Get(1419932634), JsonContexts.Localizer.Service.Get(122420455), 1)
            };
        }
        catch (ArgumentException ex)
        {
            // Argument errors, including those thrown by the option parsers below, become exit
            // code 1 and show only the message.
            return Fail(commandText, ClientInvariantResourceRuntime.Get(1450362019), ex.Message, 1);
        }
        catch (InvalidOperationException ex)
        {
            // Covers handler failures such as a missing login, a rejected HTTP call or a state
            // mismatch. The message is shown as-is.
            return Fail(commandText, ClientInvariantResourceRuntime.Get(1412531352), ex.Message, 2);
        }
        catch (Exception ex)
        {
            // Any other exception, for example a FormatException from Guid.Parse or int.Parse in
            // ReportsShareAsync, also gives exit code 2. The full stack text appears only with the
            // verbose flag.
            return Fail(commandText, ClientInvariantResourceRuntime.Get(1412531352), args.Verbose ? ex.ToString() : ex.Message, 2);
        }
    }

    /// <summary>
    /// Collects a health snapshot of devices, tools, config and auth. Only a device-listing failure
    /// makes it return 2. An auth failure is reported in the output but leaves the exit code at 0.
    /// </summary>
    private int Doctor()
    {
        var host = CreateHost();
        var issues = new List<string>();
        // Starts empty so the Android count below is 0, not a crash, when listing fails.
        IReadOnlyList<ConnectedDevice> devices = [];
        try
        {
            devices = host.DeviceEnvironment.ListDevices();
        }
        catch (Exception ex)
        {
            issues.Add(ex.Message);
        }

        var config = configStore.Load();
        AuthenticatedSession? session = null;
        string? authError = null;
        try
        {
            // Restores without a preferred server URL, unlike TryRestoreAuthenticatedSessionAsync.
            // It blocks on the task because this handler is synchronous.
            session = TryCreateAuthCoordinator().TryRestoreAsync().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            authError = ex.Message;
        }

        // The auth state has three outcomes, checked in order: an error, then no session, then
        // signed in.
        WriteSuccess(ClientInvariantResourceRuntime.Get(1587616450), new
        {
            devices = new
            {
                state = issues.Count == 0 ? ClientInvariantResourceRuntime.Get(1354789671) : ClientInvariantResourceRuntime.Get(1655265044),
                androidDevices = devices.Count(device => device.Platform == DevicePlatform.Android)
            },
            tools = new
            {
                state = ClientInvariantResourceRuntime.Get(1535853198),
                message = JsonContexts.Localizer.Service.Get(192951883)
            },
            config = new
            {
                serverUrl = string.IsNullOrWhiteSpace(config.ServerUrl) ? ClientInvariantResourceRuntime.Get(1304272198) : ClientInvariantResourceRuntime.Get(1449858453),
                url = config.ServerUrl
            },
            auth = new
            {
                state = authError is not null ? ClientInvariantResourceRuntime.Get(1655265044) : session is null ? ClientInvariantResourceRuntime.Get(1459195178) : ClientInvariantResourceRuntime.Get(1583800331),
                user = session?.User.Identifier,
                error = authError
            },
            configPath = configStore.ConfigPath,
            statePath = configStore.StatePath,
            issues
        });

        // Exit code 2 only when device listing threw. Config or auth problems do not change it.
        return issues.Count == 0 ? 0 : 2;
    }

    private int ConfigShow()
    {
        var config = configStore.Load();
        WriteSuccess(ClientInvariantResourceRuntime.Get(1673654368), new
        {
            path = configStore.ConfigPath,
            statePath = configStore.StatePath,
            config
        });
        return 0;
    }

    /// <summary>
    /// Sets one config field from positionals 2 and 3 and saves the whole record. A missing key or
    /// value, or an unknown key, throws ArgumentException, so the process exits with 1 and nothing
    /// is saved.
    /// </summary>
    private int ConfigSet()
    {
        var key = args.At(2) ?? throw new ArgumentException(JsonContexts.Localizer.Service.Get(379379740));
        var value = args.At(3) ?? throw new ArgumentException(JsonContexts.Localizer.Service.Get(203997511));
        var config = configStore.Load();
        // `with` copies the loaded record and changes only the matched field. Every other setting
        // is written back unchanged.
        config = key switch
        {
            var k when k == ak.ch.m() => config with { ServerUrl = value },
            var k when k == ak.ch.N() => config with { AndroidSdkRoot = value },
            var k when k == ak.ch.n() => config with { IosRuntimeBackend = value },
            var k when k == ak.ch.O() => config with { DefaultOutputFormat = value },
            var d => throw new ArgumentException(JsonContexts.Localizer.Service.Format(342394954, key))
        };

        configStore.Save(config);
        WriteSuccess(ClientInvariantResourceRuntime.Get(1337595956), new { key, value, path = configStore.ConfigPath });
        return 0;
    }

    /// <summary>
    /// Always returns 0. A missing session is reported as `authenticated = false` with null fields,
    /// not as an error.
    /// </summary>
    private async Task<int> AuthStatusAsync()
    {
        var session = await TryRestoreAuthenticatedSessionAsync();
        WriteSuccess(ClientInvariantResourceRuntime.Get(1643515858), new
        {
            authenticated = session is not null,
            serverApiBaseUrl = session?.ServerApiBaseUrl,
            user = session?.User,
            accessTokenExpiresAt = session?.Tokens.AccessTokenExpiresAt,
            refreshTokenExpiresAt = session?.Tokens.RefreshTokenExpiresAt
        });
        return 0;
    }

    private async Task<int> AuthLoginAsync()
    {
        var serverUrl = RequiredServerUrl();
        return await AuthLoginAuthingWithBrowserAsync(TryCreateAuthCoordinator(), serverUrl);
    }

    /// <summary>
    /// Supports three paths. With a code option, it exchanges the code directly. Without one, a
    /// flag runs the full browser flow. Otherwise it only prints an authorize URL with a freshly
    /// generated state value and exits 0.
    /// </summary>
    private async Task<int> AuthLoginAuthingAsync()
    {
        var serverUrl = RequiredServerUrl();
        var coordinator = TryCreateAuthCoordinator();
        var code = args.Option(ClientInvariantResourceRuntime.Get(1367031669));
        if (string.IsNullOrWhiteSpace(code))
        {
            if (args.HasFlag(ClientInvariantResourceRuntime.Get(1513542778)))
            {
                return await AuthLoginAuthingWithBrowserAsync(coordinator, serverUrl);
            }

            // Each call creates a new state value, and this branch does not store it, so a later
            // run with the code option makes no state comparison.
            var state = Guid.NewGuid().ToString(ClientInvariantResourceRuntime.Get(1616456927));
            var authorizeUrl = await coordinator.GetHostedAuthingAuthorizeUrlAsync(serverUrl, state);
            WriteSuccess(ClientInvariantResourceRuntime.Get(1330105322), new
            {
                authMode = ClientInvariantResourceRuntime.Get(1661069882),
                authorizeUrl,
                note = JsonContexts.Localizer.Service.Get(225101656)
            });
            return 0;
        }

        var session = await coordinator.LoginWithHostedAuthingCodeAsync(serverUrl, code, true);
        WriteSuccess(ClientInvariantResourceRuntime.Get(1330105322), new
        {
            serverApiBaseUrl = session.ServerApiBaseUrl,
            user = session.User,
            accessTokenExpiresAt = session.Tokens.AccessTokenExpiresAt
        });
        return 0;
    }

    /// <summary>
    /// Completes a browser sign-in: listen locally, open the authorize URL with the shell, wait for
    /// the redirect, check the state, then exchange the code.
    /// </summary>
    private async Task<int> AuthLoginAuthingWithBrowserAsync(AuthSessionCoordinator coordinator, string serverUrl)
    {
        // `await using` disposes the listener on every exit path, including the state-mismatch
        // throw below.
        await using var listener = coordinator.CreateHostedAuthingCallbackListener();
        var state = Guid.NewGuid().ToString(ClientInvariantResourceRuntime.Get(1616456927));
        // Started before the browser opens, so the redirect cannot arrive before anything is
        // listening.
        listener.Start();

        var authorizeUrl = await coordinator.GetHostedAuthingAuthorizeUrlAsync(serverUrl, state);
        Process.Start(new ProcessStartInfo(authorizeUrl)
        {
            UseShellExecute = true
        });

        // Blocks this command until the callback arrives. This code sets no timeout.
        var callback = await listener.WaitForCallbackAsync();
        // An ordinal, exact comparison. Any difference throws InvalidOperationException, giving
        // exit code 2 before any code exchange takes place.
        if (!string.Equals(callback.State, state, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(JsonContexts.Localizer.Service.Get(151809385));
        }

        var session = await coordinator.LoginWithHostedAuthingCodeAsync(serverUrl, callback.Code, true);
        // Called with a zero delay once the login has succeeded. The `await using` disposal still
        // runs afterwards.
        await listener.AllowBrowserCloseAndDisposeAsync(TimeSpan.Zero);
        WriteSuccess(ClientInvariantResourceRuntime.Get(1330105322), new
        {
            authMode = ClientInvariantResourceRuntime.Get(1579413829),
            serverApiBaseUrl = session.ServerApiBaseUrl,
            user = session.User,
            accessTokenExpiresAt = session.Tokens.AccessTokenExpiresAt,
            refreshTokenExpiresAt = session.Tokens.RefreshTokenExpiresAt
        });
        return 0;
    }

    /// <summary>
    /// Works through the coordinator's file-backed store and reports `authenticated = false`
    /// whenever LogoutAsync returns without throwing.
    /// </summary>
    private async Task<int> AuthLogoutAsync()
    {
        await TryCreateAuthCoordinator().LogoutAsync();
        WriteSuccess(ClientInvariantResourceRuntime.Get(1642736572), new { authenticated = false });
        return 0;
    }

    /// <summary>
    /// The device commands below all check the login first. Without a session,
    /// InvalidOperationException ends them with exit code 2 before any host is created.
    /// </summary>
    private int DevicesList()
    {
        RequireAuthenticatedSession();
        var host = CreateHost();
        WriteSuccess(ClientInvariantResourceRuntime.Get(1417630317), host.DeviceEnvironment.ListDevices());
        return 0;
    }

    /// <summary>
    /// The target option is required. The platform defaults to Android when the option is absent.
    /// </summary>
    private int DevicesInfo()
    {
        RequireAuthenticatedSession();
        var target = RequiredOption(ClientInvariantResourceRuntime.Get(1530965479));
        var platform = ParsePlatform(args.Option(ClientInvariantResourceRuntime.Get(1439592520)), DevicePlatform.Android);
        var host = CreateHost();
        WriteSuccess(ClientInvariantResourceRuntime.Get(1645698564), host.DeviceEnvironment.ReadDetails(new DeviceSelection(target, platform)));
        return 0;
    }

    private int PackagesList()
    {
        RequireAuthenticatedSession();
        var target = RequiredOption(ClientInvariantResourceRuntime.Get(1530965479));
        var platform = ParsePlatform(args.Option(ClientInvariantResourceRuntime.Get(1439592520)), DevicePlatform.Android);
        var host = CreateHost();
        WriteSuccess(ClientInvariantResourceRuntime.Get(1538430939), host.DeviceEnvironment.ListPackages(new DeviceSelection(target, platform)));
        return 0;
    }

    /// <summary>
    /// Runs a short collection purely to read what the device can report, then prints the
    /// capability, the GPU semantic catalog and warnings.
    /// </summary>
    private int CapabilityProbe()
    {
        RequireAuthenticatedSession();
        var target = RequiredOption(ClientInvariantResourceRuntime.Get(1530965479));
        var package = RequiredOption(ClientInvariantResourceRuntime.Get(1516080823));
        var platform = ParsePlatform(args.Option(ClientInvariantResourceRuntime.Get(1439592520)), DevicePlatform.Android);
        var targetProcessName = ParseTargetProcessName(args.Option(ClientInvariantResourceRuntime.Get(1314893113)), platform);
        // Clamped to at least 2 seconds and defaults to 3. For example, an option of 1 gives 2, no
        // option gives 3, and 10 stays 10.
        var durationSeconds = Math.Max(2, ParseInt(args.Option(ClientInvariantResourceRuntime.Get(1473095644)), 3));
        var host = CreateHost();
        // The target process name is only accepted for Android; ParseTargetProcessName throws for
        // other platforms.
        host.Collection.Start(new SessionStartOptions(new DeviceSelection(target, platform), package, ak.ch.o(), ParseSamplingSelection(args.Option(ClientInvariantResourceRuntime.Get(1503444287))), TargetProcessName: targetProcessName));
        // Blocks the thread for the whole probe. Samples are gathered by the host while this
        // thread sleeps.
        Thread.Sleep(TimeSpan.FromSeconds(durationSeconds));

        // Start may leave no active session, for example when it records an error. Stop is only
        // called if one exists.
        if (host.Collection.HasActiveSession)
        {
            host.Collection.Stop();
        }

        WriteSuccess(ClientInvariantResourceRuntime.Get(1578269902), new
        {
            targetProcessName,
            capability = host.SessionStore.LastCapability,
            semanticCatalog = host.SessionStore.GpuSemanticCatalog,
            warnings = BuildCapabilityWarnings(host),
            error = host.SessionStore.LastError
        });
        // Returns 4 only when no capability was captured and an error was recorded. A captured
        // capability counts as success even when an error is also present.
        return host.SessionStore.LastCapability is not null || host.SessionStore.LastError is null ? 0 : 4;
    }

    /// <summary>
    /// Runs a capture session: start, then wait for a fixed duration or a stop signal, then stop,
    /// stream results, export or upload, and record the final state.
    /// </summary>
    private async Task<int> SessionStartAsync()
    {
        // All options are parsed before the login check, so a bad or missing argument exits with 1
        // even when no session exists.
        var device = RequiredOption(ClientInvariantResourceRuntime.Get(1530965479));
        var packageName = RequiredOption(ClientInvariantResourceRuntime.Get(1516080823));
        var platform = ParsePlatform(args.Option(ClientInvariantResourceRuntime.Get(1439592520)), DevicePlatform.Android);
        var targetProcessName = ParseTargetProcessName(args.Option(ClientInvariantResourceRuntime.Get(1314893113)), platform);
        var durationSeconds = ParseInt(args.Option(ClientInvariantResourceRuntime.Get(1473095644)), 0);
        var saveTo = args.Option(ClientInvariantResourceRuntime.Get(1358172397));
        var upload = args.HasFlag(ClientInvariantResourceRuntime.Get(1491854803));
        var scene = args.Option(ClientInvariantResourceRuntime.Get(1494587816));
        var sampling = ParseSamplingSelection(args.Option(ClientInvariantResourceRuntime.Get(1503444287)));
        var continuousScreenshots = args.HasFlag(ClientInvariantResourceRuntime.Get(1455948286));
        // Resolved once here and passed to every WriteEvent call. Events are printed only for
        // Jsonl output.
        var output = ResolveOutputFormat();

        await RequireAuthenticatedSessionAsync();
        var host = CreateHost();
        WriteEvent(output, new { @event = ClientInvariantResourceRuntime.Get(1546903586), state = ClientInvariantResourceRuntime.Get(1341087344), device, package = packageName, targetProcessName });
        host.Collection.Start(new SessionStartOptions(new DeviceSelection(device, platform), packageName, ak.ch.o(), sampling, TargetProcessName: targetProcessName));
        host.Collection.SetSceneName(scene);
        // The path depends on this process id, so SessionStop in another process can find it from
        // the saved state.
        var stopRequestPath = configStore.GetStopRequestPath(Environment.ProcessId);
        // Clears a leftover file at this path. Otherwise WaitForStopSignal would return on its
        // first check and end the session at once.
        TryDeleteFile(stopRequestPath);
        // State is saved before waiting so SessionStop can read the process id and state. The
        // package path is null until an export is cached.
        if (host.Collection.HasActiveSession)
        {
            sessionStateStore.Save(new CliSessionState(
                DateTimeOffset.UtcNow,
                Environment.ProcessId,
                device,
                platform.ToString(),
                packageName,
                host.Collection.State.ToString(),
                null,
                targetProcessName));
        }

        if (continuousScreenshots && host.Collection.HasActiveSession)
        {
            host.Collection.StartContinuousScreenshots();
        }

        // A positive duration stops the session after a fixed sleep. A duration of 0, the default,
        // or a negative value waits for a stop signal. If Start left no active session, both
        // branches are skipped.
        if (durationSeconds > 0 && host.Collection.HasActiveSession)
        {
            Thread.Sleep(TimeSpan.FromSeconds(durationSeconds));
            if (continuousScreenshots)
            {
                host.Collection.StopContinuousScreenshots();
            }

            host.Collection.Stop();
        }
        else if (durationSeconds <= 0 && host.Collection.HasActiveSession)
        {
            // Returns on Ctrl+C or when SessionStop creates the stop-request file. Continuous
            // screenshots are stopped before the collection itself.
            WaitForStopSignal(stopRequestPath);
            if (continuousScreenshots)
            {
                host.Collection.StopContinuousScreenshots();
            }

            host.Collection.Stop();
        }

        // These events are replayed from the session store after the capture ends, not streamed
        // while sampling runs.
        if (host.SessionStore.LastCapability is not null)
        {
            WriteEvent(output, new { @event = ClientInvariantResourceRuntime.Get(1345707357), data = host.SessionStore.LastCapability });
        }

        foreach (var sample in host.SessionStore.Samples)
        {
            WriteEvent(output, new { @event = ClientInvariantResourceRuntime.Get(1606650531), data = sample.Sample });
        }

        foreach (var screenshot in host.SessionStore.Screenshots)
        {
            WriteEvent(output, new { @event = ClientInvariantResourceRuntime.Get(1527078644), data = screenshot });
        }

        // These stay null when the session errored or produced no samples. The final state then
        // records no package path.
        string? exportedPath = null;
        object? uploadResult = null;
        string? cachedPath = null;
        if (host.SessionStore.LastError is null && host.SessionStore.Samples.Count > 0)
        {
            var package = host.Collection.CreateExportPackage();
            // The cache copy is written for every successful capture, even without a save or
            // upload option. Later `session screenshot` and save commands read it through
            // LoadLastPackage.
            cachedPath = SaveLastPackageCache(package);
            // The export format comes from the format option or, failing that, from the extension
            // of the save path.
            if (!string.IsNullOrWhiteSpace(saveTo))
            {
                exportedPath = SavePackage(package, saveTo, ParseExportFormat(args.Option(ClientInvariantResourceRuntime.Get(1601362504)), saveTo));
            }

            if (upload)
            {
                // Reuses the explicit export when there is one. Otherwise it writes a JSON file
                // into the data directory, named from a format string and the current UTC time.
                var path = exportedPath ?? SavePackage(package, Path.Combine(configStore.DataDirectory, string.Format(System.Globalization.CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1340091438), DateTimeOffset.UtcNow)), SessionExportFormat.Json);
                uploadResult = await UploadPackageAsync(package, path, platform);
            }
        }

        // Overwrites the earlier state record with the final collection state and the cached
        // package path, which may be null.
        sessionStateStore.Save(new CliSessionState(
            DateTimeOffset.UtcNow,
            Environment.ProcessId,
            device,
            platform.ToString(),
            packageName,
            host.Collection.State.ToString(),
            cachedPath,
            targetProcessName));
        // Deleted again so a stop request that arrived during export does not remain for the next
        // run that gets this process id.
        TryDeleteFile(stopRequestPath);

        var data = new
        {
            targetProcessName,
            durationSeconds,
            sampleCount = host.SessionStore.Samples.Count,
            screenshotCount = host.SessionStore.Screenshots.Count,
            state = host.Collection.State.ToString(),
            hasActiveSession = host.Collection.HasActiveSession,
            exportedPath,
            uploaded = uploadResult,
            error = host.SessionStore.LastError
        };

        // Jsonl output therefore ends with this event and then the success envelope that
        // WriteObject prints next.
        WriteEvent(output, new { @event = host.SessionStore.LastError is null ? ClientInvariantResourceRuntime.Get(1678011137) : ClientInvariantResourceRuntime.Get(1350242221), data });
        WriteSuccess(ClientInvariantResourceRuntime.Get(1586883309), new
        {
            targetProcessName = data.targetProcessName,
            state = data.state,
            hasActiveSession = data.hasActiveSession,
            sampleCount = data.sampleCount,
            screenshotCount = data.screenshotCount,
            capability = host.SessionStore.LastCapability,
            semanticCatalog = host.SessionStore.GpuSemanticCatalog,
            exportedPath = data.exportedPath,
            uploaded = data.uploaded,
            error = data.error
        });
        // Exits 4 when the session store holds an error, even though the success envelope was
        // already printed.
        return host.SessionStore.LastError is null ? 0 : 4;
    }

    /// <summary>
    /// Stops a session owned by another process. It writes a stop-request file and polls until that
    /// process exits or the timeout passes, then reconciles the state file.
    /// </summary>
    private int SessionStop()
    {
        RequireAuthenticatedSession();
        // With no saved state, it reports that nothing was stopped and still returns 0.
        var state = sessionStateStore.Load();
        if (state is null)
        {
            WriteSuccess(ClientInvariantResourceRuntime.Get(1455835960), new { stopped = false, requestedStop = false, state = (object?)null, message = JsonContexts.Localizer.Service.Get(299977887) });
            return 0;
        }

        var processAlive = IsProcessRunning(state.ProcessId);
        var requestedStop = false;
        // A stop request is written only if the recorded process is alive and the stored state
        // equals one specific value, compared case-insensitively. Otherwise the command only
        // reports the current state.
        if (processAlive && string.Equals(state.State, ClientInvariantResourceRuntime.Get(1661924971), StringComparison.OrdinalIgnoreCase))
        {
            var stopRequestPath = configStore.GetStopRequestPath(state.ProcessId);
            Directory.CreateDirectory(Path.GetDirectoryName(stopRequestPath) ?? ClientInvariantResourceRuntime.Get(1397186897));
            // The file content is a timestamp; WaitForStopSignal only checks whether the file
            // exists.
            File.WriteAllText(stopRequestPath, DateTimeOffset.UtcNow.ToString(ClientInvariantResourceRuntime.Get(1336960114)));
            requestedStop = true;

            // Defaults to 10 seconds and is clamped at 0. A timeout of 0 skips waiting, so
            // `stopped` usually reads false right after the request.
            var timeoutSeconds = Math.Max(0, ParseInt(args.Option(ClientInvariantResourceRuntime.Get(1407198488)), 10));
            var deadline = DateTimeOffset.UtcNow.AddSeconds(timeoutSeconds);
            // Polls every 250 ms. With the 10-second default that is at most about 40 checks.
            while (IsProcessRunning(state.ProcessId) && DateTimeOffset.UtcNow < deadline)
            {
                Thread.Sleep(250);
            }
        }

        var stopped = !IsProcessRunning(state.ProcessId);
        // Reloaded because the stopped process writes its final state on exit. If the file has
        // gone, the snapshot read earlier is used.
        var updatedState = sessionStateStore.Load() ?? state;
        // Rewritten only when the process is gone, the stored state still equals the value checked
        // above, and no package path was recorded. The file then no longer carries that value.
        if (stopped &&
            string.Equals(updatedState.State, ClientInvariantResourceRuntime.Get(1661924971), StringComparison.OrdinalIgnoreCase) &&
            string.IsNullOrWhiteSpace(updatedState.LastPackagePath))
        {
            updatedState = updatedState with
            {
                UpdatedAt = DateTimeOffset.UtcNow,
                State = ClientInvariantResourceRuntime.Get(1301767048)
            };
            sessionStateStore.Save(updatedState);
        }

        WriteSuccess(ClientInvariantResourceRuntime.Get(1455835960), new
        {
            stopped,
            requestedStop,
            state = updatedState,
            message = requestedStop
                ? JsonContexts.Localizer.Service.Get(400930976)
                : JsonContexts.Localizer.Service.Get(276805403)
        });
        return 0;
    }

    private int SessionStatus()
    {
        RequireAuthenticatedSession();
        var state = sessionStateStore.Load();
        WriteSuccess(ClientInvariantResourceRuntime.Get(1503008528), new { hasState = state is not null, state });
        return 0;
    }

    /// <summary>
    /// Reads only the cached package from the last session. It reports `hasScreenshot = false` and
    /// a count of 0 when there is no package or it has no screenshots.
    /// </summary>
    private int SessionScreenshot()
    {
        RequireAuthenticatedSession();
        var package = LoadLastPackage();
        var screenshot = package?.Timeline.Screenshots.LastOrDefault();
        WriteSuccess(ClientInvariantResourceRuntime.Get(1323618866), new
        {
            hasScreenshot = screenshot is not null,
            screenshot,
            count = package?.Timeline.Screenshots.Count ?? 0
        });
        return 0;
    }

    /// <summary>
    /// Re-exports the cached package to the required output path. With no cached package it throws
    /// InvalidOperationException, giving exit code 2.
    /// </summary>
    private int SessionSave()
    {
        RequireAuthenticatedSession();
        var output = RequiredOption(ClientInvariantResourceRuntime.Get(1371137715));
        var format = ParseExportFormat(args.Option(ClientInvariantResourceRuntime.Get(1601362504)), output);
        var package = LoadLastPackage() ?? throw new InvalidOperationException(JsonContexts.Localizer.Service.Get(281566362));
        var savedPath = SavePackage(package, output, format);
        WriteSuccess(ClientInvariantResourceRuntime.Get(1527537130), new
        {
            path = savedPath,
            format = format.ToString().ToLowerInvariant(),
            samples = package.Timeline.Samples.Count,
            screenshots = package.Timeline.Screenshots.Count
        });
        return 0;
    }

    /// <summary>
    /// Uploads a package file from disk. The login check happens inside UploadPackageAsync, after
    /// the file has been loaded.
    /// </summary>
    private async Task<int> UploadSessionAsync()
    {
        var inputPath = RequiredOption(ClientInvariantResourceRuntime.Get(1468028385));
        var platform = ParsePlatform(args.Option(ClientInvariantResourceRuntime.Get(1439592520)), DevicePlatform.Android);
        var package = SessionExporter.LoadPackage(inputPath);
        var result = await UploadPackageAsync(package, inputPath, platform);
        WriteSuccess(ClientInvariantResourceRuntime.Get(1639819069), result);
        return 0;
    }

    /// <summary>
    /// Builds the query from options, skipping blank values. The first key takes either of two
    /// options. The last three keys fall back to defaults, so they are always sent.
    /// </summary>
    private async Task<int> ReportsListAsync()
    {
        var query = new Dictionary<string, string>();
        AddQuery(query, ClientInvariantResourceRuntime.Get(1327165324), args.Option(ClientInvariantResourceRuntime.Get(1392404083)) ?? args.Option(ClientInvariantResourceRuntime.Get(1337814863)));
        AddQuery(query, ClientInvariantResourceRuntime.Get(1505161374), args.Option(ClientInvariantResourceRuntime.Get(1439592520)));
        AddQuery(query, ClientInvariantResourceRuntime.Get(1593337930), args.Option(ClientInvariantResourceRuntime.Get(1516080823)));
        AddQuery(query, ClientInvariantResourceRuntime.Get(1402843398), args.Option(ClientInvariantResourceRuntime.Get(1362406458)));
        AddQuery(query, ClientInvariantResourceRuntime.Get(1609687721), args.Option(ClientInvariantResourceRuntime.Get(1322782047)) ?? ClientInvariantResourceRuntime.Get(1682893947));
        AddQuery(query, ClientInvariantResourceRuntime.Get(1579128211), args.Option(ClientInvariantResourceRuntime.Get(1304077774)) ?? ClientInvariantResourceRuntime.Get(1621154635));
        AddQuery(query, ClientInvariantResourceRuntime.Get(1598446559), args.Option(ClientInvariantResourceRuntime.Get(1521425932)) ?? ClientInvariantResourceRuntime.Get(1466398368));
        // The server's JSON body is re-wrapped in the success envelope. A body that is not JSON
        // makes JsonDocument.Parse throw, giving exit code 2.
        var response = await SendServerAsync(HttpMethod.Get, ClientInvariantResourceRuntime.Get(1643865013) + BuildQueryString(query));
        WriteRawOrSuccess(ClientInvariantResourceRuntime.Get(1492636703), response);
        return 0;
    }

    private async Task<int> ReportsGetAsync()
    {
        var id = RequiredOption(ClientInvariantResourceRuntime.Get(1463069394));
        // The id is escaped with Uri.EscapeDataString, so characters such as '/' cannot change the
        // request path.
        var response = await SendServerAsync(HttpMethod.Get, string.Format(System.Globalization.CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1309132242), Uri.EscapeDataString(id)));
        WriteRawOrSuccess(ClientInvariantResourceRuntime.Get(1430347948), response);
        return 0;
    }

    /// <summary>
    /// The id must be a GUID, and the expiry option an integer when given. Otherwise Guid.Parse or
    /// int.Parse throws FormatException, which RunAsync turns into exit code 2, not 1.
    /// </summary>
    private async Task<int> ReportsShareAsync()
    {
        var id = RequiredOption(ClientInvariantResourceRuntime.Get(1463069394));
        var expiresInDays = args.Option(ClientInvariantResourceRuntime.Get(1641453098));
        var password = args.Option(ClientInvariantResourceRuntime.Get(1546380896));
        // `isVisibleOnProfile` is true only when a password was supplied. `expiresInDays` is sent
        // as null when the option is blank.
        var response = await SendServerAsync(HttpMethod.Post, ClientInvariantResourceRuntime.Get(1321969847), new
        {
            commentBody = ClientInvariantResourceRuntime.Get(1617304040),
            reportVersionIDs = new[] { Guid.Parse(id) },
            pinToReportList = true,
            isVisibleOnProfile = !string.IsNullOrWhiteSpace(password),
            expiresInDays = !string.IsNullOrWhiteSpace(expiresInDays) ? int.Parse(expiresInDays) : (int?)null,
            password
        });
        WriteRawOrSuccess(ClientInvariantResourceRuntime.Get(1518046652), response);
        return 0;
    }

    /// <summary>
    /// Builds an upload request from the package, sends it, then rewrites the package file at
    /// filePath with the server's UploadedAt value.
    /// </summary>
    private async Task<object> UploadPackageAsync(SessionExportPackage package, string filePath, DevicePlatform platform)
    {
        var session = await RequireAuthenticatedSessionAsync();
        var request = SessionReportBuilder.Build(package, platform, filePath, package.Metadata?.Device?.DeviceName);
        // A request with no metric keys or no frames is refused before any network call.
        if (request.MetricKeys.Count == 0 || request.Frames.Count == 0)
        {
            throw new InvalidOperationException(JsonContexts.Localizer.Service.Get(214037604));
        }

        var response = await new SessionUploader().UploadSessionAsync(session, request, CancellationToken.None);
        // Overwrites the source file. The format comes from the format option, or from the file's
        // own extension when that option is absent.
        SessionExporter.WriteInFormat(package with { UploadedAt = response.UploadedAt }, filePath, ParseExportFormat(args.Option(ClientInvariantResourceRuntime.Get(1601362504)), filePath));
        return response;
    }

    /// <summary>
    /// Sends one authenticated request to the server API and returns the raw response text.
    /// Non-success statuses throw InvalidOperationException, which RunAsync turns into exit code 2.
    /// </summary>
    private async Task<string> SendServerAsync(HttpMethod method, string pathAndQuery, object? payload = null)
    {
        var session = await RequireAuthenticatedSessionAsync();
        // A new client is created for each call and disposed when the method returns.
        using var client = new HttpClient();
        // pathAndQuery is appended unchanged to the normalized base URL, so callers must escape
        // their own values.
        using var request = new HttpRequestMessage(method, AuthApiClient.NormalizeBaseUrl(session.ServerApiBaseUrl) + pathAndQuery);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(ClientInvariantResourceRuntime.Get(1577035375), session.Tokens.AccessToken);
        if (payload is not null)
        {
            request.Content = JsonContent.Create(payload, options: JsonOptions);
        }

        using var response = await client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // The body text becomes the error message. If the body is blank, a localized message with
        // the numeric status and reason phrase is used instead.
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(text) ? JsonContexts.Localizer.Service.Format(394609438, (int)response.StatusCode, response.ReasonPhrase) : text);
        }

        return text;
    }

    /// <summary>
    /// Turns a missing session into InvalidOperationException, so any command that needs a login
    /// exits with 2.
    /// </summary>
    private async Task<AuthenticatedSession> RequireAuthenticatedSessionAsync()
    {
        return await TryRestoreAuthenticatedSessionAsync()
            ?? throw new InvalidOperationException(JsonContexts.Localizer.Service.Get(273207053));
    }

    /// <summary>
    /// Blocks on the async check so the synchronous handlers can use it.
    /// </summary>
    private void RequireAuthenticatedSession()
    {
        _ = RequireAuthenticatedSessionAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Builds a new coordinator for each call. The session file is read and written through a
    /// DPAPI-based protector inside the auth directory.
    /// </summary>
    private AuthSessionCoordinator TryCreateAuthCoordinator()
    {
        var authFilePath = Path.Combine(configStore.AuthDirectory, ClientInvariantResourceRuntime.Get(1380239756));
        return new AuthSessionCoordinator(
            new AuthApiClient(),
            new FileAuthSessionStore(authFilePath, new DpapiSecretProtector()));
    }

    private async Task<AuthenticatedSession?> TryRestoreAuthenticatedSessionAsync()
    {
        var authCoordinator = TryCreateAuthCoordinator();
        // PreferredServerUrl throws when no URL is found anywhere. A missing server URL therefore
        // fails here instead of returning a null session.
        var preferredServerUrl = PreferredServerUrl();
        return await authCoordinator.TryRestoreAsync(preferredServerUrl);
    }

    /// <summary>
    /// Lookup order is: command-line option, then saved config, then the environment file next to
    /// the executable. `??` only skips nulls, so an empty string from config is returned as is.
    /// </summary>
    private string RequiredServerUrl()
    {
        return args.Option(ClientInvariantResourceRuntime.Get(1365030323))
            ?? configStore.Load().ServerUrl
            ?? EnvConfigLoader.Load(AppContext.BaseDirectory).ServerApiBaseUrl
            ?? throw new InvalidOperationException(ak.ch.P());
    }

    /// <summary>
    /// Uses the same lookup and failure as RequiredServerUrl.
    /// </summary>
    private string PreferredServerUrl()
    {
        return args.Option(ClientInvariantResourceRuntime.Get(1365030323))
            ?? configStore.Load().ServerUrl
            ?? EnvConfigLoader.Load(AppContext.BaseDirectory).ServerApiBaseUrl
            ?? throw new InvalidOperationException(ak.ch.P());
    }

    /// <summary>
    /// Creates a new automation host for each call, built from the current config and options.
    /// </summary>
    private ZalvaRelAutomationHost CreateHost()
    {
        var config = configStore.Load();
        // An explicit option wins. Otherwise the executable path is resolved relative to the
        // application's base directory.
        var adbPath = args.Option(ClientInvariantResourceRuntime.Get(1457943346));
        if (string.IsNullOrWhiteSpace(adbPath))
        {
            adbPath = ToolPathResolver.ResolveAdbExecutablePath(AppContext.BaseDirectory);
        }

        // The option passed third may be null. The data directory option falls back to a fixed
        // subfolder of the config store's data directory.
        return ZalvaRelAutomationHost.Create(new AutomationHostOptions(
            ClientRuntimeLayout.ResolveRuntimeDirectory(AppContext.BaseDirectory),
            adbPath,
            args.Option(ClientInvariantResourceRuntime.Get(1342655929)),
            args.Option(ClientInvariantResourceRuntime.Get(1481693261)) ?? Path.Combine(configStore.DataDirectory, ClientInvariantResourceRuntime.Get(1606145293)),
            config.IosRuntimeBackend));
    }

    /// <summary>
    /// Returns null when there is no state, the recorded path is blank, or the file no longer
    /// exists. It throws only if loading an existing file fails.
    /// </summary>
    private SessionExportPackage? LoadLastPackage()
    {
        var state = sessionStateStore.Load();
        if (state is null || string.IsNullOrWhiteSpace(state.LastPackagePath) || !File.Exists(state.LastPackagePath))
        {
            return null;
        }

        return SessionExporter.LoadPackage(state.LastPackagePath);
    }

    private string SaveLastPackageCache(SessionExportPackage package)
    {
        Directory.CreateDirectory(configStore.CacheDirectory);
        // Uses a fixed file name, so each successful session overwrites the previous cache. The
        // format is always JSON, whatever export format was chosen.
        var path = Path.Combine(configStore.CacheDirectory, ClientInvariantResourceRuntime.Get(1469576365));
        SessionExporter.WriteInFormat(package, path, SessionExportFormat.Json);
        return path;
    }

    /// <summary>
    /// Resolves a relative path against the current directory, creates any missing parent folders,
    /// writes the file and returns the absolute path.
    /// </summary>
    private static string SavePackage(SessionExportPackage package, string path, SessionExportFormat format)
    {
        path = Path.GetFullPath(path);
        // GetDirectoryName returns null for a root path. A fixed fallback directory is then
        // created instead.
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ClientInvariantResourceRuntime.Get(1397186897));
        SessionExporter.WriteInFormat(package, path, format);
        return path;
    }

    /// <summary>
    /// An explicit format value wins. Without one, a path whose extension matches one value,
    /// compared case-insensitively, selects Excel. Anything else defaults to JSON.
    /// </summary>
    private static SessionExportFormat ParseExportFormat(string? value, string? path)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            if (string.Equals(Path.GetExtension(path ?? string.Empty), ClientInvariantResourceRuntime.Get(1543932616), StringComparison.OrdinalIgnoreCase))
            {
                return SessionExportFormat.Excel;
            }
        }

        // The value is trimmed and lowercased before matching. A whitespace-only value becomes an
        // empty string and gives JSON. Unknown names throw ArgumentException, so the process exits
        // with 1.
        return value?.Trim().ToLowerInvariant() switch
        {
            null or "" => SessionExportFormat.Json,
            var v when v == ak.ch.p() => SessionExportFormat.Json,
            var v when v == ak.ch.Q() || v == ak.ch.q() => SessionExportFormat.Excel,
            _ => throw new ArgumentException(JsonContexts.Localizer.Service.Get(472009990))
        };
    }

    /// <summary>
    /// Called on every WriteObject. An invalid format in the option or config makes each success
    /// write throw ArgumentException. Fail does not use it, so that error can still be printed.
    /// </summary>
    private OutputFormat ResolveOutputFormat()
    {
        // Order is: command-line option, then saved config, then a built-in default.
        var configured = args.Option(ClientInvariantResourceRuntime.Get(1337155299)) ?? configStore.Load().DefaultOutputFormat ?? ClientInvariantResourceRuntime.Get(1313384926);
        return configured.Trim().ToLowerInvariant() switch
        {
            var v when v == ak.ch.R() => OutputFormat.Table,
            var v when v == ak.ch.p() => OutputFormat.Json,
            var v when v == ak.ch.r() => OutputFormat.Jsonl,
            var v when v == ak.ch.S() => OutputFormat.Markdown,
            _ => throw new ArgumentException(JsonContexts.Localizer.Service.Get(460676026))
        };
    }

    /// <summary>
    /// Only a missing (null) option throws here; an empty value passes through.
    /// </summary>
    private string RequiredOption(string name)
    {
        return args.Option(name) ?? throw new ArgumentException(JsonContexts.Localizer.Service.Format(242094251, name));
    }

    /// <summary>
    /// A null value and one specific value both return the fallback. Other values are matched after
    /// trimming and lowercasing, and anything unknown throws ArgumentException.
    /// </summary>
    private static DevicePlatform ParsePlatform(string? value, DevicePlatform fallback)
    {
        return value?.Trim().ToLowerInvariant() switch
        {
            var v when v == ak.ch.s() => DevicePlatform.Ios,
            var v when v == ak.ch.T() => DevicePlatform.Android,
            null => fallback,
            var v when v == ak.ch.t() => fallback,
            _ => throw new ArgumentException(JsonContexts.Localizer.Service.Get(285503091))
        };
    }

    /// <summary>
    /// Parses a comma-separated list into flag values OR-ed together, defaulting to Core.
    /// </summary>
    private static SamplingSelection ParseSamplingSelection(string? value)
    {
        // A blank value or one specific keyword, compared case-insensitively, selects Core.
        if (string.IsNullOrWhiteSpace(value) || string.Equals(value, ClientInvariantResourceRuntime.Get(1409967530), StringComparison.OrdinalIgnoreCase))
        {
            return SamplingSelection.Core;
        }

        var selection = SamplingSelection.None;
        // Entries are trimmed and empty ones dropped. A list of only commas, such as ",,", yields
        // no tokens.
        foreach (var rawToken in value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            selection |= rawToken.ToLowerInvariant() switch
            {
                var c when c == ak.ch.u() => SamplingSelection.Cpu,
                var c when c == ak.ch.U() => SamplingSelection.Fps,
                var c when c == ak.ch.v() => SamplingSelection.Memory,
                var c when c == ak.ch.V() => SamplingSelection.Gpu,
                var c when c == ak.ch.W() => SamplingSelection.Network,
                var c when c == ak.ch.w() => SamplingSelection.Thermal,
                var c when c == ak.ch.X() => SamplingSelection.None,
                _ => throw new ArgumentException(JsonContexts.Localizer.Service.Format(149752106, rawToken))
            };
        }

        // When every token mapped to None, or there were no tokens, Core is returned. For example,
        // ",," gives Core, not an empty selection.
        return selection == SamplingSelection.None ? SamplingSelection.Core : selection;
    }

    /// <summary>
    /// Blocks until Ctrl+C or until the stop-request file appears. The file is checked about every
    /// 250 ms.
    /// </summary>
    private static void WaitForStopSignal(string stopRequestPath)
    {
        using var waitHandle = new ManualResetEventSlim(false);
        // Setting Cancel keeps the process alive after Ctrl+C, so the caller can still stop the
        // collection and export.
        void OnCancelKeyPress(object? _, ConsoleCancelEventArgs eventArgs)
        {
            eventArgs.Cancel = true;
            waitHandle.Set();
        }

        Console.CancelKeyPress += OnCancelKeyPress;
        try
        {
            while (!waitHandle.IsSet)
            {
                if (File.Exists(stopRequestPath))
                {
                    return;
                }

                // Returns early when the Ctrl+C handler sets the event, so the loop condition ends
                // the wait.
                waitHandle.Wait(TimeSpan.FromMilliseconds(250));
            }
        }
        finally
        {
            // The handler is removed so any later Ctrl+C ends the process normally.
            Console.CancelKeyPress -= OnCancelKeyPress;
        }
    }

    /// <summary>
    /// Both exception types are treated as "not running". Any other exception from the lookup or
    /// HasExited propagates to the caller.
    /// </summary>
    private static bool IsProcessRunning(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Only IO and access errors are swallowed; other exceptions propagate.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// A blank value returns the fallback, and negative numbers are accepted. Any other non-integer
    /// text, for example "abc", throws ArgumentException, giving exit code 1.
    /// </summary>
    private static int ParseInt(string? value, int fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        if (!int.TryParse(value, out var parsed))
        {
            throw new ArgumentException(JsonContexts.Localizer.Service.Format(400685221, value));
        }

        return parsed;
    }

    /// <summary>
    /// Trimmed and accepted only for Android. A non-blank name with another platform throws
    /// ArgumentException.
    /// </summary>
    private static string? ParseTargetProcessName(string? value, DevicePlatform platform)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        if (platform != DevicePlatform.Android)
        {
            throw new ArgumentException(JsonContexts.Localizer.Service.Get(176183949));
        }

        return value.Trim();
    }

    /// <summary>
    /// Returns zero, one or two warnings: one for a missing capability and one for an empty GPU
    /// semantic catalog.
    /// </summary>
    private static IReadOnlyList<string> BuildCapabilityWarnings(ZalvaRelAutomationHost host)
    {
        var warnings = new List<string>();

        if (host.SessionStore.LastCapability is null)
        {
            warnings.Add(JsonContexts.Localizer.Service.Get(240031155));
        }

        if (host.SessionStore.GpuSemanticCatalog.Count == 0)
        {
            warnings.Add(JsonContexts.Localizer.Service.Get(496964969));
        }

        return warnings;
    }

    private void WriteSuccess(string command, object data)
    {
        var payload = new
        {
            ok = true,
            command,
            data
        };

        WriteObject(payload);
    }

    /// <summary>
    /// The server text must be valid JSON; otherwise JsonDocument.Parse throws JsonException.
    /// </summary>
    private void WriteRawOrSuccess(string command, string rawJson)
    {
        // The cloned element is detached from this document, which is disposed when the method
        // returns.
        using var document = JsonDocument.Parse(rawJson);
        WriteSuccess(command, document.RootElement.Clone());
    }

    /// <summary>
    /// Writes to standard output in the resolved format. Json and Markdown are indented, Jsonl is
    /// one line per object, and Table prints flat name/value lines.
    /// </summary>
    private void WriteObject(object value)
    {
        var output = ResolveOutputFormat();
        switch (output)
        {
            case OutputFormat.Json:
                Console.WriteLine(JsonSerializer.Serialize(value, JsonOptions));
                break;
            case OutputFormat.Jsonl:
                Console.WriteLine(JsonSerializer.Serialize(value, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
                break;
            case OutputFormat.Table:
                WriteTable(value);
                break;
            case OutputFormat.Markdown:
                Console.WriteLine(ClientInvariantResourceRuntime.Get(1367222241));
                Console.WriteLine(JsonSerializer.Serialize(value, JsonOptions));
                Console.WriteLine(ClientInvariantResourceRuntime.Get(1593309603));
                break;
        }
    }

    /// <summary>
    /// Progress events appear only in Jsonl mode. Other formats see just the final envelope.
    /// </summary>
    private static void WriteEvent(OutputFormat output, object value)
    {
        if (output != OutputFormat.Jsonl)
        {
            return;
        }

        Console.WriteLine(JsonSerializer.Serialize(value, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
    }

    /// <summary>
    /// Prints one line per top-level property only. Nested objects, such as the envelope's `data`,
    /// are printed as indented JSON through FormatJsonValue.
    /// </summary>
    private static void WriteTable(object value)
    {
        var element = JsonSerializer.SerializeToElement(value, JsonOptions);
        if (element.ValueKind != JsonValueKind.Object)
        {
            Console.WriteLine(element.ToString());
            return;
        }

        foreach (var property in element.EnumerateObject())
        {
            Console.WriteLine(string.Format(System.Globalization.CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1599694477), property.Name, FormatJsonValue(property.Value)));
        }
    }

    /// <summary>
    /// Strings are printed without quotes, null prints as empty, numbers and booleans use their raw
    /// text, and arrays or objects are re-serialized.
    /// </summary>
    private static string FormatJsonValue(JsonElement value)
    {
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? string.Empty,
            JsonValueKind.Number => value.ToString(),
            JsonValueKind.True => value.ToString(),
            JsonValueKind.False => value.ToString(),
            JsonValueKind.Null => string.Empty,
            _ => JsonSerializer.Serialize(value, JsonOptions)
        };
    }

    /// <summary>
    /// Always writes indented JSON to standard error, whatever the output format, and returns the
    /// exit code it was given.
    /// </summary>
    private int Fail(string command, string code, string message, int exitCode)
    {
        var payload = new
        {
            ok = false,
            command,
            error = new
            {
                code,
                message
            }
        };

        Console.Error.WriteLine(JsonSerializer.Serialize(payload, JsonOptions));
        return exitCode;
    }

    private static void WriteText(string text)
    {
        Console.WriteLine(text);
    }

    /// <summary>
    /// Blank values are skipped, and a repeated key overwrites the earlier value.
    /// </summary>
    private static void AddQuery(IDictionary<string, string> query, string key, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            query[key] = value;
        }
    }

    /// <summary>
    /// Escapes each key and value, joins the pairs with a separator and adds a leading prefix. An
    /// empty dictionary gives an empty string, with no prefix.
    /// </summary>
    private static string BuildQueryString(IReadOnlyDictionary<string, string> query)
    {
        var parts = query.Where(entry => !string.IsNullOrWhiteSpace(entry.Value))
            .Select(entry => string.Format(System.Globalization.CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1622264419), Uri.EscapeDataString(entry.Key), Uri.EscapeDataString(entry.Value)))
            .ToArray();

        return parts.Length == 0 ? string.Empty : ClientInvariantResourceRuntime.Get(1680307861) + string.Join(ClientInvariantResourceRuntime.Get(1554925644), parts);
    }
}
