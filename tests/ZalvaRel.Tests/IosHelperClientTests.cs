/*
 * Drives IosDeviceServiceClient against a POSIX shell script written into a temporary directory.
 * The script echoes its arguments to stderr, prints fixed JSON for ListDevices and PrewarmTunnel,
 * and for `sample` emits one length-prefixed frame and then copies six bytes of its stdin into a
 * file beside itself. The tests check the argument line the client builds, the JSON parsing in the
 * transport and the prewarm service, and frame traffic in both directions. Other tests hand
 * IosDeviceServiceTransport a lambda in place of the process, call the response parser on literal
 * JSON, and run IosSessionStarter over the managed in-process backend.
 */
using System.Collections.Concurrent;
using ZalvaRel.Application.Sessions;
using ZalvaRel.Contracts.Messages;
using ZalvaRel.Infrastructure.iOS;
using ZalvaRel.Infrastructure.iOS.Native;

namespace ZalvaRel.Tests;

public sealed class IosHelperClientTests : IDisposable
{
    // A stand-in for the iOS helper: answers as 005 does (JSON on stdout, or frames for the sample stream).
    private const string Script = """
        #!/bin/sh
        echo "$*" >&2
        case "$1" in
          ListDevices) printf '%s' '{"ok":true,"errorCode":null,"errorMessage":null,"payload":[{"udid":"u1","displayName":"Fake iPhone","connectionType":"usb","isPaired":true,"isTrusted":true}]}' ;;
          PrewarmTunnel) printf '%s' '{"ok":true,"errorCode":null,"errorMessage":null,"payload":{"success":true,"tunnelAddress":"fd00::1","openElapsedMs":12.5,"error":null}}' ;;
          sample) printf '\000\000\000\003abc'; head -c 6 > "$0.stdin" ;;
          *) exit 3 ;;
        esac
        """;

    /// <summary>
    /// Each test instance gets its own temporary directory, and Dispose deletes it together with
    /// the helper and helper.stdin.
    /// </summary>
    private readonly string directory = Directory.CreateTempSubdirectory().FullName;
    private readonly IosDeviceServiceClient client;

    public IosHelperClientTests()
    {
        var path = Path.Combine(directory, "helper");
        // Carriage returns are stripped so that a checkout with CRLF endings still gives /bin/sh a
        // shebang and case lines it can run.
        File.WriteAllText(path, Script.Replace("\r", string.Empty));
        // Only the owner gets read, write and execute, and the client needs the execute bit to
        // start the script. SetUnixFileMode throws on Windows, so these tests need a Unix host.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        client = new IosDeviceServiceClient(path);
    }

    public void Dispose() => Directory.Delete(directory, recursive: true);

    [Fact]
    public void RunPassesTheCommandAsTheHelperParsesItAndReturnsItsOutput()
    {
        var result = client.Run(new DeviceServiceRequest("ListApps", "u1", "com.example.game", "s1", 6));

        // The expected stderr shows the flag order the client emits: --udid, --bundle-id,
        // --session, then --sampling-flags with the request's fifth value 6. The trailing newline
        // comes from echo.
        Assert.Equal((3, string.Empty, "ListApps --udid u1 --bundle-id com.example.game --session s1 --sampling-flags 6\n"), (result.ExitCode, result.Stdout, result.Stderr));
    }

    [Fact]
    public void DevicesAndTunnelPrewarmComeFromTheHelper()
    {
        var device = Assert.Single(new IosDeviceServiceTransport(client).ListDevices());
        Assert.Equal(("u1", "Fake iPhone"), (device.DeviceId, device.DisplayName));

        // The prewarm result is compared as a whole record, so every payload field must match,
        // including the null error.
        Assert.Equal(new IosTunnelPrewarmResult(true, "fd00::1", 12.5, null), new IosTunnelPrewarmService(client).Prewarm("u1"));
    }

    [Fact]
    public void SamplingKeepsTheHelperRunningForFramesBothWays()
    {
        using var session = client.StartSampling(new DeviceServiceRequest("sample", "u1", "com.example.game", "s1"));

        // The first read returns the three payload bytes that follow the length prefix.
        Assert.Equal("abc"u8.ToArray(), session.ReadFrame());
        // The write must come before the second read. The script blocks in head until six bytes
        // arrive, so its output only ends after this frame is sent.
        session.WriteFrame([1, 2]);
        // Once the script has exited there are no more frames, and ReadFrame returns null.
        Assert.Null(session.ReadFrame());
        // The captured bytes show the outgoing framing: a 4-byte length of 2, then the payload 1,
        // 2.
        Assert.Equal(new byte[] { 0, 0, 0, 2, 1, 2 }, File.ReadAllBytes(Path.Combine(directory, "helper.stdin")));
        Assert.NotNull(session.LastLineReadUnixMs);
    }

    [Fact]
    public void DeviceDetailsJoinTheHelpersAnswerWithTheAppleDeviceTable()
    {
        // The transport takes a function in place of the process. Here it returns exit 0 with one
        // device's JSON, so only parsing and the table join are exercised.
        var transport = new IosDeviceServiceTransport(_ => new IosDeviceServiceResult(
            0,
            """{"ok":true,"payload":{"udid":"u1","deviceName":"Ana's iPhone","productType":"iPhone14,5","productVersion":"17.4","serialNumber":"F2L","cpuArch":"arm64e","resolution":"1170x2532"}}""",
            string.Empty));

        var details = new IosDeviceDetailsService(transport).ReadDetails("u1");

        // DeviceSystem gains an iOS prefix. The CPU, core count, GPU, RAM and Metal values are not
        // in the payload, so they come from the table keyed by productType.
        Assert.Equal(
            ("Ana's iPhone", "iOS 17.4", "arm64e", "F2L", "1170x2532", "Apple A15 Bionic", "6", "Apple A15 GPU (4-core)", "4 GB", "Metal"),
            (details.DeviceName, details.DeviceSystem, details.CpuArch, details.SerialNumber, details.Resolution, details.CpuInfo, details.CpuCoreNum, details.GpuInfo, details.Ram, details.Metal));
    }

    [Fact]
    public void ResponseParserReadsTheHelpersAppAnswerAndItsFailure()
    {
        // The second entry has an empty bundleId, and Assert.Single shows that it is dropped.
        var app = Assert.Single(NativeIosDeviceResponseParser.ParsePackages(
            """{"ok":true,"payload":[{"bundleId":"com.example.game","displayName":"Game","isUserApp":true,"version":"1.2","iconPngBase64":"AQI=","isRunning":true,"isForeground":false,"versionCode":"12"},{"bundleId":""}]}"""));

        Assert.Equal(("com.example.game", true, false, "Game", "1.2", "12"), (app.BundleIdentifier, app.IsRunning, app.IsForeground, app.DisplayName, app.Version, app.VersionCode));
        Assert.Equal(new byte[] { 1, 2 }, app.IconPngBytes);
        // An answer with ok false yields an empty list rather than an exception.
        Assert.Empty(NativeIosDeviceResponseParser.ParseDeviceList("""{"ok":false,"errorCode":"IOS_DEVICE_QUERY_FAILED","errorMessage":"no device","payload":null}"""));
    }

    [Fact]
    public async Task TheManagedInProcessBackendRunsTheHelpersSampleStreamForAnIosSession()
    {
        // Samples cross from the sampler callback to the test thread through this collection, and
        // completion arrives through the TaskCompletionSource.
        using var samples = new BlockingCollection<SampleNotification>();
        var completed = new TaskCompletionSource<IosSamplingCompletion>();
        // The path "unused" is given with useManagedInProcessBackend true, so sampling must not
        // need to launch that file. The session id factory always returns s1.
        var starter = new IosSessionStarter(
            new IosDeviceServiceRealtimeSampler(new IosDeviceServiceClient("unused", useManagedInProcessBackend: true), samples.Add),
            () => "s1",
            onSessionCompleted: (_, completion) => completed.TrySetResult(completion));

        var attempt = starter.Start(new SessionStartOptions("u1", "com.example.game"), CancellationToken.None, _ => { });

        // The first sample may take up to 15 s, and the stop may take up to 10 s to complete.
        Assert.True(samples.TryTake(out var sample, TimeSpan.FromSeconds(15)));
        Assert.Equal(("s1", "u1"), (sample.SessionId, sample.DeviceId));
        attempt.Handle!.Stop();
        // A stop through the handle must be reported as StoppedByUser in the completion.
        Assert.True((await completed.Task.WaitAsync(TimeSpan.FromSeconds(10))).StoppedByUser);
    }
}
