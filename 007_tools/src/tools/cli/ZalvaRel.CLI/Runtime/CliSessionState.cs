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
        if (!File.Exists(path))
        {
            return null;
        }

        return JsonSerializer.Deserialize<CliSessionState>(File.ReadAllText(path), StoreJsonOptions);
    }

    public void Save(CliSessionState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1397186897));
        File.WriteAllText(path, JsonSerializer.Serialize(state, StoreJsonOptions));
    }
}
#pragma warning restore CS1591
