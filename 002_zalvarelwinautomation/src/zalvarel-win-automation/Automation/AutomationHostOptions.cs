/*
 * Carries the host's settings, where only BaseDirectory is required; CreateDefault fills it from
 * the runtime directory resolved from AppContext.BaseDirectory and leaves the rest null.
 */
namespace ZalvaRel.Automation;

public sealed record AutomationHostOptions(
    string BaseDirectory,
    string? AdbPath = null,
    string? RepositoryRoot = null,
    string? SessionLogPath = null,
    string? IosRuntimeBackend = null)
{
    public static AutomationHostOptions CreateDefault()
    {
        return new AutomationHostOptions(ZalvaRel.Contracts.Resources.ClientRuntimeLayout.ResolveRuntimeDirectory(AppContext.BaseDirectory));
    }
}
