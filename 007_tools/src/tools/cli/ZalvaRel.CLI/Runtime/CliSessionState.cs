/*
 * Stores a snapshot of one CLI session (process, device, platform, package and state) as indented
 * web-style JSON at a single path given to the store. Load returns null when no snapshot exists,
 * and Save replaces the file as a whole.
 */
using System.Text.Json;

namespace ZalvaRel.CLI.Runtime;

#pragma warning disable CS1591

internal sealed record CliSessionState(
    DateTimeOffset UpdatedAt,
    int ProcessId,
    string DeviceId,
    string Platform,
    string PackageName,
    string State,
    string LastPackagePath,
    string? TargetProcessName = null);

internal sealed class CliSessionStateStore
{
    private static readonly JsonSerializerOptions StoreJsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    private readonly string path;

    public CliSessionStateStore(string path)
    {
        this.path = path;
    }

    public CliSessionState? Load()
    {
        // Null means no session. A file holding JSON null also gives null.
        if (!File.Exists(path))
        {
            return null;
        }

        return JsonSerializer.Deserialize<CliSessionState>(File.ReadAllText(path), StoreJsonOptions);
    }

    public void Save(CliSessionState state)
    {
        // The fallback applies only when the path is a root path.
        var directory = Path.GetDirectoryName(path) ?? ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1397186897);
        Directory.CreateDirectory(directory);
        // Written beside and moved over, so a second process's `session status` never reads a half-written file.
        var written = Path.Combine(directory, Path.GetRandomFileName());
        // Serialization runs before any file is created, so if it throws, the previous state file
        // stays unchanged.
        File.WriteAllText(written, JsonSerializer.Serialize(state, StoreJsonOptions));
        // Passing true lets the move replace an existing state file.
        File.Move(written, path, true);
    }
}
#pragma warning restore CS1591
