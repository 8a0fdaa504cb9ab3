/*
 * Builds one EnvConfig by merging a private and a public JSON file under the runtime directory
 * with several environment variables. Each merged field takes the first usable value in a fixed
 * order: environment variables first where they apply, then the public file, then the private one.
 * Only the server base URL is normalized, and only the GPU flag has a built-in default. Nothing is
 * cached, so every call rereads both files.
 */
using System.Globalization;
using System.Text.Json;
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.Infrastructure.Tooling;

public static class EnvConfigLoader
{
    public static EnvConfig Load(string baseDirectory)
    {
        baseDirectory = ZalvaRel.Contracts.Resources.ClientRuntimeLayout.ResolveRuntimeDirectory(baseDirectory);
        // Both files share their first path segment and differ in the second. A missing file
        // yields an empty EnvConfig, so its fields simply drop out of the merge.
        var privateConfig = LoadFile(baseDirectory, PrivateEnvPath);
        var publicConfig = LoadFile(baseDirectory, PublicEnvPath);
        var environmentServerApiBaseUrl = System.Environment.GetEnvironmentVariable(ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1645572379));
        var environmentUpdateApiBaseUrl = System.Environment.GetEnvironmentVariable(ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1349430734));
        // runtimeMode ends up as the chosen server base URL. An explicit variable wins, then the
        // update-API variable, then the mapped mode variable, then the public file and then the
        // private file.
        var runtimeMode = GetFirstNonWhiteSpace(
            System.Environment.GetEnvironmentVariable(ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1396672100)),
            environmentUpdateApiBaseUrl,
            ResolveRuntimeMode(environmentServerApiBaseUrl),
            publicConfig.ServerApiBaseUrl,
            privateConfig.ServerApiBaseUrl);
        var environmentUpdateDownloadUrl = System.Environment.GetEnvironmentVariable(ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(2015340177));
        // The download URL is kept untrimmed and taken from the environment first, then the public
        // file, then the private file.
        var updateDownloadUrl = GetFirstNonWhiteSpace(
            environmentUpdateDownloadUrl,
            publicConfig.UpdateDownloadUrl,
            privateConfig.UpdateDownloadUrl);

        // Tool paths and the iOS backend come only from the files, with the public file first. The
        // trailing true makes the GPU flag default to enabled, so it is never null here.
        return new EnvConfig
        {
            AdbPath = GetFirstNonWhiteSpace(
                publicConfig.AdbPath,
                privateConfig.AdbPath),
            JavaHome = GetFirstNonWhiteSpace(
                publicConfig.JavaHome,
                privateConfig.JavaHome),
            AndroidSdkRoot = GetFirstNonWhiteSpace(
                publicConfig.AndroidSdkRoot,
                privateConfig.AndroidSdkRoot),
            AndroidNdkRoot = GetFirstNonWhiteSpace(
                publicConfig.AndroidNdkRoot,
                privateConfig.AndroidNdkRoot),
            ServerApiBaseUrl = NormalizeBaseUrl(runtimeMode),
            UpdateDownloadUrl = updateDownloadUrl,
            IosRuntimeBackend = GetFirstNonWhiteSpace(
                publicConfig.IosRuntimeBackend,
                privateConfig.IosRuntimeBackend),
            IosAppleGpuDtxEnabled = GetFirstNonNull(
                publicConfig.IosAppleGpuDtxEnabled,
                privateConfig.IosAppleGpuDtxEnabled,
                true)
        };
    }

    private static readonly string[] PrivateEnvPath =
    [
        ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1601230787),
        ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1460595685)
    ];

    private static readonly string[] PublicEnvPath =
    [
        ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1601230787),
        ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1680851503)
    ];

    private static EnvConfig LoadFile(string baseDirectory, IReadOnlyList<string> relativePath)
    {
        var filePath = Path.Combine(baseDirectory, Path.Combine([.. relativePath]));
        if (!File.Exists(filePath))
        {
            return new EnvConfig();
        }

        try
        {
            var content = File.ReadAllText(filePath);
            // Property names match case-insensitively.
            var config = JsonSerializer.Deserialize<EnvConfig>(content, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
            // A file whose JSON is the literal null deserializes to null and is treated like a
            // missing file.
            return config ?? new EnvConfig();
        }
        catch (JsonException exception)
        {
            // Malformed JSON, an empty file included, and read errors are rewrapped as
            // InvalidOperationException naming the file path. Other exceptions, such as access
            // denial, propagate unchanged.
            throw new InvalidOperationException(
                string.Format(CultureInfo.CurrentCulture, ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1433232203), filePath),
                exception);
        }
        catch (IOException exception)
        {
            throw new InvalidOperationException(
                string.Format(CultureInfo.CurrentCulture, ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1350568469), filePath),
                exception);
        }
    }

    private static string? GetFirstNonWhiteSpace(params string?[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
    }

    private static string? NormalizeBaseUrl(string? value)
    {
        // Trims surrounding whitespace and every trailing slash, so " base// " becomes "base".
        // Blank input gives null.
        return string.IsNullOrWhiteSpace(value)
            ? null
            : value.Trim().TrimEnd('/');
    }

    private static string? ResolveRuntimeMode(string? environment)
    {
        // Matches two catalog names case-insensitively and maps each to its own catalog value.
        // Null or any other value yields null, so the merge chain moves on.
        if (string.Equals(environment, ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1411131166), StringComparison.OrdinalIgnoreCase))
        {
            return ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1607488160);
        }

        if (string.Equals(environment, ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1509610317), StringComparison.OrdinalIgnoreCase))
        {
            return ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1206464096);
        }

        return null;
    }

    /// <summary>
    /// Unlike GetFirstNonWhiteSpace, this accepts false as a real value, so an explicit false in
    /// the public file beats true in the private one.
    /// </summary>
    private static bool? GetFirstNonNull(params bool?[] values)
    {
        foreach (var value in values)
        {
            if (value.HasValue)
            {
                return value;
            }
        }

        return null;
    }
}
