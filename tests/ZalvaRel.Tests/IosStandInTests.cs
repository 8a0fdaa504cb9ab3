/*
 * Launches the helper and CLI assemblies from the test output directory through `dotnet` as child
 * processes, with ZALVAREL_IOS_STANDIN set to 1, and asserts on the JSON they print.
 * IosStandInTests runs the helper directly for probe and tunnel-prewarm commands. Each Run reads
 * all of stdout, waits for exit, and requires exit 0 and ok true before returning the payload.
 * IosStandInCliTests starts ZalvaRel.StubServer with argument 0, reads its URL from its first
 * stdout line and signs in during the constructor. It then runs CLI commands under a temporary
 * HOME with that URL in the environment.
 */
using System.Diagnostics;
using System.Text.Json;
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.Tests;

/// <summary>The iOS helper started as a process, as the CLI starts it, against the stand-in iPhone (ZALVAREL_IOS_STANDIN=1).</summary>
public class IosStandInTests
{
    /// <summary>
    /// This is the UDID the helper answers for with ZALVAREL_IOS_STANDIN set. Another UDID such as
    /// "other" gets DeviceNotConnected, as the last assertion shows.
    /// </summary>
    private const string Udid = "00008110-001A2B3C4D5E6F70";

    [Fact]
    public void ProbesAndPrewarmReachTheDeviceServicesAndTunnel()
    {
        var sampling = Run("ProbeSampling", "--udid", Udid, "--bundle-id", "com.example.game");
        Assert.Contains(sampling.GetProperty("providers").EnumerateArray(), p => p.GetProperty("name").GetString() == "sysmontap" && p.GetProperty("available").GetBoolean());
        Assert.All(Run("ProbeCapabilities", "--udid", Udid, "--bundle-id", "com.example.game").GetProperty("checks").EnumerateArray(), c => Assert.True(c.GetProperty("passed").GetBoolean()));
        // checks[1] is read by position, so this depends on the order in which the helper lists
        // its checks. For com.example.none that second check must fail.
        Assert.False(Run("ProbeCapabilities", "--udid", Udid, "--bundle-id", "com.example.none").GetProperty("checks")[1].GetProperty("passed").GetBoolean());
        Assert.Contains(Run("ProbeTransport", "--udid", Udid).GetProperty("checks").EnumerateArray(), c => c.GetProperty("name").GetString() == "coredevice_tunnel" && c.GetProperty("passed").GetBoolean());
        Assert.True(Run("PrewarmTunnel", "--udid", Udid).GetProperty("success").GetBoolean());
        Assert.Equal("DeviceNotConnected", Run("PrewarmTunnel", "--udid", "other").GetProperty("error").GetString());
    }

    private static JsonElement Run(params string[] args)
    {
        using var helper = Start(args);
        // stdout is read to its end before WaitForExit, so a large answer cannot fill the pipe and
        // stall the child.
        var response = JsonDocument.Parse(helper.StandardOutput.ReadToEnd()).RootElement;
        helper.WaitForExit();
        // The exit code and the ok flag are asserted as one tuple, so a failure shows both.
        Assert.Equal((0, true), (helper.ExitCode, response.GetProperty("ok").GetBoolean()));
        return response.GetProperty("payload");
    }

    private static Process Start(params string[] args)
    {
        // stdin is redirected but never written, so the helper gets a pipe rather than the test
        // runner's console.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        // The helper DLL must sit beside the test assembly in AppContext.BaseDirectory.
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ZalvaRel.IosDeviceService.dll"));
        // Each argument goes into ArgumentList on its own, so none of them needs quoting.
        args.ToList().ForEach(start.ArgumentList.Add);
        start.Environment["ZALVAREL_IOS_STANDIN"] = "1";
        return Process.Start(start)!;
    }
}

/// <summary>The command-line program's iOS path, CLI -> 001's IosDeviceServiceClient -> the helper -> the stand-in iPhone, signed in at the stand-in server.</summary>
public sealed class IosStandInCliTests : IDisposable
{
    private const string Udid = "00008110-001A2B3C4D5E6F70";
    /// <summary>
    /// This is the CLI's HOME. It also holds config.json, the data directory, the fake adb and the
    /// saved session, and Dispose deletes it.
    /// </summary>
    private readonly string home = Directory.CreateTempSubdirectory("zalvarel-ios-cli-").FullName;
    /// <summary>
    /// The server is started with argument 0 and must print its base URL as its first stdout line,
    /// which the constructor reads.
    /// </summary>
    private readonly Process server = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "ZalvaRel.StubServer.dll"), "0"]) { RedirectStandardOutput = true })!;
    private readonly string serverUrl;

    public IosStandInCliTests()
    {
        serverUrl = server.StandardOutput.ReadLine()!;
        // xUnit builds a new instance for each test, so every test gets its own server, HOME and
        // sign-in before it runs.
        Data("auth", "login");
    }

    public void Dispose()
    {
        // Kill followed by WaitForExit makes sure the server is gone before its handle is disposed
        // and HOME is removed.
        server.Kill();
        server.WaitForExit();
        server.Dispose();
        Directory.Delete(home, true);
    }

    [Fact]
    public void DevicesPackagesAndProbeReachTheStandInIphone()
    {
        // An adb with no Android device attached, so that `devices list` covers both platforms.
        var adb = Path.Combine(home, "adb");
        // The script prints only the adb header line, so no Android device is listed and
        // Assert.Single sees only the iOS device.
        File.WriteAllText(adb, "#!/bin/sh\necho 'List of devices attached'\n");
        File.SetUnixFileMode(adb, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var device = Assert.Single(Data("devices", "list", "--adb", adb).EnumerateArray());
        Assert.Equal((Udid, "Stand-in iPhone"), (device.GetProperty("id").GetString(), device.GetProperty("displayName").GetString()));
        Assert.Equal("iOS 17.4", Data("devices", "info", "--platform", "ios", "--device", Udid).GetProperty("deviceSystem").GetString());
        // The package names are compared as a sequence, so their order matters.
        Assert.Equal(["com.example.game", "com.example.shop"], Data("packages", "list", "--platform", "ios", "--device", Udid).EnumerateArray().Select(app => app.GetProperty("packageName").GetString()));
        Assert.Equal("ok", Data("capability", "probe", "--platform", "ios", "--device", Udid, "--package", "com.example.game").GetProperty("capability").GetProperty("status").GetString());
    }

    [Fact]
    public void SessionStartSamplesTheAppAndSavesTheSession()
    {
        var saved = Path.Combine(home, "session.json");
        // The session runs for three seconds. The result must report at least two samples and the
        // path it saved to.
        var session = Data("session", "start", "--platform", "ios", "--device", Udid, "--package", "com.example.game", "--duration", "3", "--save", saved);

        Assert.True(session.GetProperty("sampleCount").GetInt32() >= 2);
        Assert.Equal(saved, session.GetProperty("exportedPath").GetString());
        Assert.Contains("\"com.example.game\"", File.ReadAllText(saved));
    }

    private JsonElement Data(params string[] args)
    {
        // Every call appends --output json and a config file under HOME, so the JSON envelope on
        // stdout is all that is parsed.
        var info = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "ZalvaRel.CLI.dll"), .. args, "--output", "json", "--config", Path.Combine(home, "config.json")]) { RedirectStandardOutput = true };
        info.Environment["HOME"] = home;
        info.Environment["XDG_DATA_HOME"] = Path.Combine(home, "data");
        // The browser directory beside the test assembly goes first on PATH, so any program the
        // CLI launches by name is looked up there first.
        info.Environment["PATH"] = Path.Combine(AppContext.BaseDirectory, "browser") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        // The server URL goes into the environment variable whose name
        // ClientInvariantResourceRuntime returns for this id.
        info.Environment[ClientInvariantResourceRuntime.Get(1396672100)] = serverUrl;
        info.Environment["ZALVAREL_IOS_STANDIN"] = "1";
        using var cli = Process.Start(info)!;
        // Clone detaches the element from the parsed document, so it stays valid after this method
        // returns.
        var json = JsonDocument.Parse(cli.StandardOutput.ReadToEnd()).RootElement.Clone();
        cli.WaitForExit();
        // The printed JSON is the failure message, so a non-zero exit shows the CLI's error
        // output.
        Assert.True(cli.ExitCode == 0, json.ToString());
        return json.GetProperty("data");
    }
}
