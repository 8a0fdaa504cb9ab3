/*
 * Runs the command-line program's device, package, capability and session commands as child
 * processes against a fake adb and a local server, and checks the JSON each prints. One
 * SignedInUser fixture is shared by every test of the class. Its constructor sets the adb state
 * folder, starts the server, signs in and records one session with a saved file, so the tests that
 * read the last session find one. Each run gets the fixture's HOME, config, data folder and server
 * URL through Start, and Data fails the test unless the exit code is 0.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Web;
using ZalvaRel.Infrastructure.Android.Adb;

namespace ZalvaRel.Tests;

// The device and session commands of the command-line program run as a user runs them (own process, HOME and config,
// signed in to the stand-in server) against the Android stand-in: the fake adb of stubs/FakeAdb, built beside the tests.
public sealed class DeviceCommandTests(DeviceCommandTests.SignedInUser user) : IClassFixture<DeviceCommandTests.SignedInUser>
{
    /// <summary>
    /// The fake adb sits in the test output folder and carries the .exe suffix on Windows, so the
    /// file name is chosen by platform.
    /// </summary>
    private static readonly string Adb = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "adb.exe" : "adb");

    /// <summary>
    /// The status test passes these alone and ends the run with session stop, while the fixture
    /// adds --duration and --save.
    /// </summary>
    private static readonly string[] StartGame = ["session", "start", "--device", "FAKE0001", "--package", "com.example.game", "--screenshots"];

    // A user signed in through `auth authing` who then ran one session of three seconds with screenshots and --save.
    public sealed class SignedInUser : IDisposable
    {
        /// <summary>
        /// The server is killed in Dispose, and its first stdout line is its base URL.
        /// </summary>
        private readonly Process server;
        private readonly string serverUrl;

        public SignedInUser()
        {
            // This is set in the test process before any child starts, so the CLI runs and the
            // in-process adb runner inherit one device state under Home. Home's initializer runs
            // before this body, so the path already exists.
            Environment.SetEnvironmentVariable("ZALVAREL_FAKE_ADB_STATE", Path.Combine(Home, "adb"));
            // The server writes its base URL as its first stdout line, and ReadLine blocks until
            // that line is written.
            server = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "ZalvaRel.StubServer.dll"), "0"]) { RedirectStandardOutput = true })!;
            serverUrl = server.StandardOutput.ReadLine()!;
            // Redirects are not followed, so the callback's Location header can be read rather
            // than fetched.
            using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            // The first auth authing call returns an authorize URL, and fetching it gives a
            // redirect whose query holds the code.
            var callback = browser.GetAsync(Data("auth", "authing").GetProperty("authorizeUrl").GetString()).Result.Headers.Location!;
            // The second call hands that code back to finish the sign-in.
            Data("auth", "authing", "--code", HttpUtility.ParseQueryString(callback.Query)["code"]!);
            // The three-second session is recorded once for the whole class, and its data and
            // saved file are what the session tests read.
            FirstSession = Data([.. StartGame, "--duration", "3", "--save", SavedPath]);
        }

        /// <summary>
        /// A fresh temp folder per fixture serves as HOME, TMPDIR, data and config root, and
        /// Dispose deletes it with its contents.
        /// </summary>
        public string Home { get; } = Directory.CreateTempSubdirectory("zalvarel-adb-").FullName;

        public string SavedPath => Path.Combine(Home, "saved.json");

        public JsonElement FirstSession { get; }

        /// <summary>
        /// Start does not wait, so the caller must drain both streams, as Result does, or the child
        /// can block on a full pipe.
        /// </summary>
        public Process Start(params string[] args)
        {
            // --adb and --config come after the caller's arguments, so every run uses the fake adb
            // and this fixture's config.
            var info = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "ZalvaRel.CLI.dll"), .. args, "--adb", Adb, "--config", Path.Combine(Home, "config.json")])
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // HOME, XDG_DATA_HOME and TMPDIR point into Home, so the program's files land in the
            // fixture folder and go away with it.
            info.Environment["HOME"] = Home;
            info.Environment["XDG_DATA_HOME"] = Path.Combine(Home, "data");
            info.Environment["TMPDIR"] = Home;
            // This sends the program's API calls to the local server.
            info.Environment["ZALVAREL_SERVER_API_BASE_URL"] = serverUrl;
            return Process.Start(info)!;
        }

        // Runs the program to its end; returns the exit code and the JSON it printed.
        public (int Exit, JsonElement Json) Cli(params string[] args) => Result(Start(args));

        public static (int Exit, JsonElement Json) Result(Process process)
        {
            using (process)
            {
                // Stderr is read asynchronously while stdout is read to its end, so neither pipe
                // can fill up and stall the child.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Stdout is parsed if the program printed anything, otherwise stderr. Clone keeps
                // the element usable apart from its JsonDocument.
                return (process.ExitCode, JsonDocument.Parse(output.Length > 0 ? output : error.Result).RootElement.Clone());
            }
        }

        public JsonElement Data(params string[] args)
        {
            var (exit, json) = Cli(args);
            // The printed JSON becomes the failure message, so a refused command shows its error.
            Assert.True(exit == 0, json.ToString());
            return json.GetProperty("data");
        }

        public void Dispose()
        {
            // The server is killed and awaited, so it has exited before its handle is disposed and
            // Home is deleted.
            server.Kill();
            server.WaitForExit();
            server.Dispose();
            Directory.Delete(Home, true);
        }
    }

    /// <summary>
    /// ToString gives string values as they are and other kinds as their JSON text, so numbers
    /// compare as strings.
    /// </summary>
    private static string Text(JsonElement element, string name) => element.GetProperty(name).ToString();

    [Fact]
    public void DevicesListShowsThePhoneByItsMakerAndModel()
    {
        // Assert.Single fails unless exactly one device is listed.
        var device = Assert.Single(user.Data("devices", "list").EnumerateArray());

        Assert.Equal(("FAKE0001", "ZalvaRel Stand-in Phone"), (Text(device, "id"), Text(device, "displayName")));
    }

    [Fact]
    public void DevicesInfoReadsTheHardwareOfTheDevice()
    {
        var info = user.Data("devices", "info", "--device", "FAKE0001");

        Assert.Equal(
            ("arm64-v8a", "8", "Qualcomm Technologies, Inc SM8550", "2016000,2803200,3187200", "Android 14", "Adreno (TM) 740", "3.2", "7.5 GB", "1080x2400", "1.3.255"),
            (Text(info, "cpuArch"), Text(info, "cpuCoreNum"), Text(info, "cpuInfo"), Text(info, "cpuMaxFreq"), Text(info, "deviceSystem"), Text(info, "gpuInfo"),
                Text(info, "openGl"), Text(info, "ram"), Text(info, "resolution"), Text(info, "vulkan")));
    }

    [Fact]
    public void PackagesListPutsTheForegroundAppFirstWithItsSubProcess()
    {
        var packages = user.Data("packages", "list", "--device", "FAKE0001").EnumerateArray().ToArray();

        // The order is checked too: the foreground app comes first, then other running apps, then
        // apps that are not running.
        Assert.Equal(
            [("com.example.game", true, true), ("com.android.settings", true, false), ("com.example.tool", false, false)],
            packages.Select(p => (Text(p, "packageName"), p.GetProperty("isRunning").GetBoolean(), p.GetProperty("isForeground").GetBoolean())));
        Assert.Equal("com.example.game:remote", Text(packages[0].GetProperty("subProcesses")[0], "processName"));
    }

    [Fact]
    public void CapabilityProbeReportsWhatTheAgentSaysItCanSample()
    {
        var probe = user.Data("capability", "probe", "--device", "FAKE0001", "--package", "com.example.game", "--duration", "2");

        Assert.Equal(("FAKE0001", "adreno", "Adreno (TM) 740", "ok"), (Text(probe.GetProperty("capability"), "device_id"),
            Text(probe.GetProperty("capability"), "gpu_backend"), Text(probe.GetProperty("capability"), "gpu_model"), Text(probe.GetProperty("capability"), "status")));
        // The error property must be present and null, since GetProperty throws if it is missing.
        Assert.Equal(JsonValueKind.Null, probe.GetProperty("error").ValueKind);
    }

    [Fact]
    public void SessionStartSamplesEverySecondSavesTheFileAndLeavesNoForwardBehind()
    {
        var session = user.FirstSession;
        var saved = JsonDocument.Parse(File.ReadAllText(user.SavedPath)).RootElement;
        // This runs the fake adb in-process, which reaches the same state folder through the
        // inherited environment variable.
        var adb = new AdbCommandRunner(Adb);

        Assert.Equal(("Stopped", user.SavedPath), (Text(session, "state"), Text(session, "exportedPath")));
        // The range tolerates timing around the three-second duration.
        Assert.InRange(session.GetProperty("sampleCount").GetInt32(), 3, 5);
        Assert.InRange(session.GetProperty("screenshotCount").GetInt32(), 1, 4);
        // s is the saved file's sample list, and its length must equal the count the command
        // reported.
        Assert.Equal(session.GetProperty("sampleCount").GetInt32(), saved.GetProperty("s").GetArrayLength());
        // An empty forward list shows that the session removed its port forward when it stopped.
        Assert.Empty(adb.Run("forward", "--list").Stdout);
        // The agent jar stays in /data/local/tmp after the session ends.
        Assert.Contains("zalvarel-console.jar\n", adb.Run("shell", "ls", "/data/local/tmp").Stdout);
    }

    [Fact]
    public void SessionStatusShowsTheRunningSessionThatSessionStopEndsFromASecondProcess()
    {
        // Each run refreshes the sign-in, so the status is asked once the session holds its forward (past that step).
        var running = user.Start(StartGame);
        JsonElement stop;
        try
        {
            // SpinUntil returns false after 30 seconds, which fails the assert instead of hanging
            // the test.
            Assert.True(SpinWait.SpinUntil(() => new AdbCommandRunner(Adb).Run("forward", "--list").Stdout.Length > 0, TimeSpan.FromSeconds(30)));
            // The session state sits at data.state.state and is polled until it reads Running.
            Assert.True(SpinWait.SpinUntil(() => Text(user.Data("session", "status").GetProperty("state"), "state") == "Running", TimeSpan.FromSeconds(30)));
            // The pause lets the running session take more samples before the stop, which the
            // sampleCount of at least 2 checked below relies on.
            Thread.Sleep(1500);
            stop = user.Data("session", "stop");
        }
        finally
        {
            // Even when an assert above failed, the finally waits up to 20 seconds for the run to
            // end, then kills the whole tree so no CLI or adb child outlives the test.
            if (!running.WaitForExit(TimeSpan.FromSeconds(20)))
            {
                running.Kill(entireProcessTree: true);
            }
        }

        // The started run's JSON is read only after it exited, and it carries the final session
        // data.
        var (exit, started) = SignedInUser.Result(running);

        Assert.True(stop.GetProperty("stopped").GetBoolean());
        Assert.Equal("Stopped", Text(user.Data("session", "status").GetProperty("state"), "state"));
        Assert.Equal(0, exit);
        Assert.True(started.GetProperty("data").GetProperty("sampleCount").GetInt32() >= 2);
    }

    [Fact]
    public void SessionScreenshotGivesTheLastPngOfTheLastSession()
    {
        // The fixture's --screenshots run makes sure a last session with a screenshot exists.
        var shot = user.Data("session", "screenshot");

        Assert.True(shot.GetProperty("hasScreenshot").GetBoolean());
        Assert.Equal(("FAKE0001", "Png"), (Text(shot.GetProperty("screenshot"), "deviceId"), Text(shot.GetProperty("screenshot"), "format")));
        Assert.StartsWith("iVBORw0KGgo", Text(shot.GetProperty("screenshot"), "imageBase64"));
    }

    [Theory]
    [InlineData("session", "save", "last.json", "json", "{")]
    [InlineData("session", "save", "last.xlsx", "excel", "PK")]
    [InlineData("export", "session", "export.json", "json", "{")]
    [InlineData("export", "session", "export.xlsx", "excel", "PK")]
    public void SessionSaveAndExportWriteTheLastSessionAsJsonOrXlsx(string command, string subcommand, string file, string format, string start)
    {
        var path = Path.Combine(user.Home, file);

        var saved = user.Data(command, subcommand, "--out", path);

        Assert.Equal((path, format), (Text(saved, "path"), Text(saved, "format")));
        Assert.True(saved.GetProperty("samples").GetInt32() > 0);
        // A leading byte order mark is trimmed before the first characters are compared.
        Assert.StartsWith(start, File.ReadAllText(path).TrimStart('\uFEFF'));
    }

    [Fact]
    public void DeviceCommandsWithoutDeviceAreRefusedAsWrongArguments()
    {
        var (exit, json) = user.Cli("devices", "info");

        Assert.Equal(1, exit);
        Assert.Equal("invalid_argument", Text(json.GetProperty("error"), "code"));
        Assert.Contains("--device", Text(json.GetProperty("error"), "message"));
    }

    [Fact]
    public void WirelessAdbConnectsThePhoneOverWifiAndBackToUsb()
    {
        var runner = new AdbCommandRunner(Adb);
        var wireless = new AndroidWirelessAdbService(runner, TimeSpan.Zero);

        // Connect returns the network serial, which SwitchToUsb takes back.
        var serial = wireless.Connect("FAKE0001");
        var listed = new ConnectedDeviceService(runner).ListDevices().Select(d => d.Serial).ToArray();
        wireless.SwitchToUsb(serial);

        // While connected, both the USB serial and the network serial are listed. After switching,
        // only the USB serial remains.
        Assert.Equal(["FAKE0001", "192.168.1.23:5555"], listed);
        Assert.Equal(["FAKE0001"], new ConnectedDeviceService(runner).ListDevices().Select(d => d.Serial));
    }
}
