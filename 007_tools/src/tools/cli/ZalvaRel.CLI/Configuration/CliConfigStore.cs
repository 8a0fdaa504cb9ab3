/*
 * Works out where the CLI keeps its settings file and its state, cache, control and auth
 * locations, then reads and writes the settings as indented web-style JSON. The constructor fixes
 * every path once. The settings file defaults to a per-user local application data folder. The
 * state file and the three directories always sit beside whichever settings file was chosen, so an
 * explicit settings path moves all of them together. Load and Save touch only the settings file.
 */
using System.Globalization;
using System.Text.Json;

namespace ZalvaRel.CLI.Configuration;

#pragma warning disable CS1591

/// <summary>
/// Every member has a default, so a missing file or a JSON object that lacks some properties still
/// yields a usable config whose DefaultOutputFormat is json.
/// </summary>
internal sealed record CliConfig(
    string? ServerUrl = null,
    string? AndroidSdkRoot = null,
    string? IosRuntimeBackend = null,
    string DefaultOutputFormat = "json");

internal sealed class CliConfigStore
{
    /// <summary>
    /// Web defaults mean camelCase property names on write and case-insensitive matching on read.
    /// </summary>
    private static readonly JsonSerializerOptions StoreJsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    public CliConfigStore(string? configPath)
    {
        // SpecialFolderOption.Create makes the per-user base folder exist if it is missing.
        DataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1576470606),
            ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1541660772));
        ConfigPath = string.IsNullOrWhiteSpace(configPath)
            ? Path.Combine(DataDirectory, ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1440289530))
            : Path.GetFullPath(configPath);
        // The DataDirectory fallback applies only when GetDirectoryName returns null, which
        // happens when the full ConfigPath is a root path.
        StatePath = Path.Combine(
            Path.GetDirectoryName(ConfigPath) ?? DataDirectory,
            ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1354517595));
        CacheDirectory = Path.Combine(
            Path.GetDirectoryName(ConfigPath) ?? DataDirectory,
            ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1591819913));
        ControlDirectory = Path.Combine(
            Path.GetDirectoryName(ConfigPath) ?? DataDirectory,
            ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1351346022));
        AuthDirectory = Path.Combine(
            Path.GetDirectoryName(ConfigPath) ?? DataDirectory,
            ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1448864680));
    }

    public string ConfigPath { get; }

    public string StatePath { get; }

    public string DataDirectory { get; }

    public string CacheDirectory { get; }

    public string ControlDirectory { get; }

    public string AuthDirectory { get; }

    /// <summary>
    /// Formats the process id into a resource format string, so each process gets its own file name
    /// inside ControlDirectory.
    /// </summary>
    public string GetStopRequestPath(int processId) =>
        Path.Combine(ControlDirectory, string.Format(
            CultureInfo.CurrentCulture,
            ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1506997521),
            processId));

    public CliConfig Load()
    {
        // A missing file gives defaults rather than an error, and so does a file holding JSON
        // null. Malformed JSON still throws.
        if (!File.Exists(ConfigPath))
        {
            return new CliConfig();
        }

        return JsonSerializer.Deserialize<CliConfig>(File.ReadAllText(ConfigPath), StoreJsonOptions) ?? new CliConfig();
    }

    public void Save(CliConfig config)
    {
        // WriteAllText does not create folders, so the directory is ensured first. The settings
        // file is then overwritten in place.
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath) ?? ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1397186897));
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(config, StoreJsonOptions));
    }
}

#pragma warning restore CS1591
