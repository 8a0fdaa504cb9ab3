using System.Collections.Concurrent;
using ZalvaRel.Application.Sessions;
using ZalvaRel.Contracts.Messages;
using ZalvaRel.Infrastructure.Android.Adb;
using ZalvaRel.Infrastructure.Android.Deployment;

namespace ZalvaRel.Tests;

/// <summary>The Android services run end to end against the adb stand-in (stubs/FakeAdb), built beside the tests.</summary>
public class AdbStandInTests
{
    private static readonly string Adb = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "adb.exe" : "adb");

    public AdbStandInTests() => Environment.SetEnvironmentVariable("ZALVAREL_FAKE_ADB_STATE", Directory.CreateTempSubdirectory().FullName);

    [Fact]
    public void DeviceDetailsPackagesAndWirelessAdbComeFromTheDevice()
    {
        var runner = new AdbCommandRunner(Adb);

        var device = Assert.Single(new ConnectedDeviceService(runner).ListDevices());
        var details = new ConnectedDeviceDetailsService(runner).ReadDetails(device.Serial);
        var packages = new PackageCatalogService(runner).ListPackages(device.Serial);
        var wireless = new AndroidWirelessAdbService(runner, TimeSpan.Zero);
        var wirelessSerial = wireless.Connect(device.Serial);
        var listedWhileConnected = new ConnectedDeviceService(runner).ListDevices().Select(d => d.Serial).ToArray();
        wireless.SwitchToUsb(wirelessSerial);

        Assert.Equal(("FAKE0001", "ZalvaRel Stand-in Phone"), (device.Serial, device.DisplayName));
        Assert.Equal(
            ("arm64-v8a", "8", "Qualcomm Technologies, Inc SM8550", "2016000,2803200,3187200", "zalvarel", "Android 14", "Adreno (TM) 740", "3.2", "7.5 GB", "1080x2400", "1.3.255"),
            (details.CpuArch, details.CpuCoreNum, details.CpuInfo, details.CpuMaxFreq, details.DeviceBrand, details.DeviceSystem, details.GpuInfo, details.OpenGl, details.Ram, details.Resolution, details.Vulkan));
        Assert.Equal(
            [("com.example.game", true, true), ("com.android.settings", true, false), ("com.example.tool", false, false)],
            packages.Select(p => (p.PackageName, p.IsRunning, p.IsForeground)));
        Assert.Equal("com.example.game:remote", packages[0].SubProcesses.Single().ProcessName);
        Assert.Equal(["FAKE0001", "192.168.1.23:5555"], listedWhileConnected);
        Assert.Equal(["FAKE0001"], new ConnectedDeviceService(runner).ListDevices().Select(d => d.Serial));
    }

    [Fact]
    public void SessionDeploysTheAgentSamplesAtItsIntervalTakesScreenshotsAndStops()
    {
        var runner = new AdbCommandRunner(Adb);
        var jar = Path.GetTempFileName();
        var layout = AgentArtifactLayout.CreateVersioned(jar, versionToken: "v1");
        var samples = new ConcurrentQueue<SampleNotification>();
        var screenshots = new ConcurrentQueue<ScreenshotNotification>();
        var launcher = new RemoteSessionLauncher(
            new AgentDeploymentService(runner, layout).Deploy,
            new AdbProcessSessionFactory(Adb),
            samples.Enqueue,
            screenshots.Enqueue,
            consoleCommandTemplate: layout.ConsoleCommandTemplate,
            portForwarder: new AdbPortForwarder(runner));

        var attempt = launcher.StartSession(new SessionStartOptions("FAKE0001", "com.example.game"), CancellationToken.None);
        attempt.Handle!.CaptureScreenshot();
        Thread.Sleep(2500);
        attempt.Handle.Stop();
        var pushed = runner.Run("shell", "ls", "/data/local/tmp").Stdout;
        var forwards = runner.Run("forward", "--list").Stdout;

        Assert.True(attempt.Result.IsSuccess, attempt.Result.ErrorText);
        Assert.Equal(("FAKE0001", "Adreno (TM) 740"), (attempt.Result.Capability!.DeviceId, attempt.Result.Capability.GpuModel));
        Assert.InRange(samples.Count, 3, 4);
        Assert.All(samples, sample => Assert.Equal((12345, 8), (sample.AppPid, sample.CpuCorePercents!.Count)));
        Assert.NotEqual(samples.First().CpuTotalPercent, samples.Last().CpuTotalPercent);
        Assert.True(samples.Last().GpuCounters!["adreno.perfcounter.group0.countable0"] > samples.First().GpuCounters!["adreno.perfcounter.group0.countable0"]);
        Assert.Equal(ScreenshotImageFormat.Png, Assert.Single(screenshots).Format);
        Assert.Equal("zalvarel-console-v1.jar\nzalvarel-console.jar\n", pushed);
        Assert.Empty(forwards);
    }
}
