/*
 * Tests config loading and tool path resolution in a temporary directory whose config subfolder
 * each test writes. The loader is expected to prefer environment variables, then ios.json, then
 * shared.json, and a development environment switches to a local server URL. The resolvers take
 * injected environment-lookup and file-exists functions, so lookup order is checked without real
 * tools. Dispose clears the variables the tests set and deletes the directory.
 */
using ZalvaRel.Infrastructure.Tooling;

namespace ZalvaRel.Tests;

public sealed class ToolingTests : IDisposable
{
    private static readonly string[] EnvironmentVariables =
        ["ZALVAREL_SERVER_API_BASE_URL", "ZALVAREL_UPDATE_API_BASE_URL", "ZALVAREL_ENVIRONMENT"];

    private readonly string directory = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// Environment variables are process-wide, so they are cleared after every test to keep later
    /// loads from seeing them.
    /// </summary>
    public void Dispose()
    {
        foreach (var name in EnvironmentVariables)
        {
            Environment.SetEnvironmentVariable(name, null);
        }

        Directory.Delete(directory, recursive: true);
    }

    private void WriteConfig(string fileName, string json)
    {
        Directory.CreateDirectory(Path.Combine(directory, "config"));
        File.WriteAllText(Path.Combine(directory, "config", fileName), json);
    }

    [Fact]
    public void EnvConfigTakesTheEnvironmentThenThePublicFileThenThePrivateFile()
    {
        WriteConfig("ios.json", """{"adbPath":"/public/adb","serverApiBaseUrl":"http://public.test/"}""");
        WriteConfig("shared.json", """{"adbPath":"/private/adb","javaHome":"/private/java","serverApiBaseUrl":"http://private.test","iosAppleGpuDtxEnabled":false}""");

        var fromFiles = EnvConfigLoader.Load(directory);
        // adbPath and the URL come from ios.json, while javaHome and the DTX flag exist only in
        // shared.json; the trailing slash on the ios.json URL is dropped.
        Assert.Equal(("/public/adb", "/private/java", "http://public.test", false),
            (fromFiles.AdbPath, fromFiles.JavaHome, fromFiles.ServerApiBaseUrl, fromFiles.IosAppleGpuDtxEnabled));

        Environment.SetEnvironmentVariable("ZALVAREL_ENVIRONMENT", "development");
        // A development environment replaces the URLs from both files with the local default.
        Assert.Equal("http://127.0.0.1:5080", EnvConfigLoader.Load(directory).ServerApiBaseUrl);

        Environment.SetEnvironmentVariable("ZALVAREL_SERVER_API_BASE_URL", "http://env.test");
        // An explicit server URL variable wins over the development default.
        Assert.Equal("http://env.test", EnvConfigLoader.Load(directory).ServerApiBaseUrl);
    }

    [Fact]
    public void AdbIsFoundInTheConfigThenTheSdkThenOnPathElseByItsBareName()
    {
        var adb = OperatingSystem.IsWindows() ? "adb.exe" : "adb";
        var sdkAdb = Path.Combine("/sdk", "platform-tools", adb);
        var pathAdb = Path.Combine("/bin2", adb);
        var environment = new Dictionary<string, string?> { ["ANDROID_HOME"] = "/sdk", ["PATH"] = "/bin1" + Path.PathSeparator + "/bin2" };

        // The lambdas supply the environment and the file-exists check: with both copies present
        // the ANDROID_HOME platform-tools copy wins, with only /bin2 it is found by walking PATH
        // past /bin1, and with none the bare name is returned.
        Assert.Equal(sdkAdb, ToolPathResolver.ResolveAdbExecutablePath(directory, name => environment.GetValueOrDefault(name), path => path == sdkAdb || path == pathAdb));
        Assert.Equal(pathAdb, ToolPathResolver.ResolveAdbExecutablePath(directory, name => environment.GetValueOrDefault(name), path => path == pathAdb));
        Assert.Equal("adb", ToolPathResolver.ResolveAdbExecutablePath(directory, name => environment.GetValueOrDefault(name), _ => false));

        WriteConfig("ios.json", """{"adbPath":"/tools/adb"}""");
        // A configured adbPath that exists takes precedence over the SDK copy.
        Assert.Equal("/tools/adb", ToolPathResolver.ResolveAdbExecutablePath(directory, name => environment.GetValueOrDefault(name), path => path is "/tools/adb" || path == sdkAdb));
    }

    [Fact]
    public void TheIosHelperIsTheBundledCopyElseItsBareName()
    {
        var helper = OperatingSystem.IsWindows() ? "ZalvaRel.IosDeviceService.exe" : "ZalvaRel.IosDeviceService";
        var bundled = Path.Combine(directory, helper);

        // The helper is looked for in the given directory; if it is not there, the bare executable
        // name is returned.
        Assert.Equal(bundled, ToolPathResolver.ResolveIosDeviceServiceExecutablePath(directory, path => path == bundled));
        Assert.Equal(helper, ToolPathResolver.ResolveIosDeviceServiceExecutablePath(directory, _ => false));
    }
}
