namespace ZalvaRel.Application.Sessions;

/// <summary>
/// Defines stable GPU backend identifiers.
/// </summary>
public static class GpuCounterBackends
{
    /// <summary>
    /// Uses Android KGSL counters where available.
    /// </summary>
    public const string Kgsl = "kgsl";

    /// <summary>
    /// Uses Perfetto instead of KGSL for GPU metrics.
    /// </summary>
    public const string Perfetto = "perfetto";

    /// <summary>
    /// Disables GPU counter collection.
    /// </summary>
    public const string Disabled = "disabled";

    /// <summary>
    /// Normalizes a GPU backend identifier, falling back to the default backend.
    /// </summary>
    /// <param name="value">The backend identifier to normalize.</param>
    /// <returns>The normalized backend identifier.</returns>
    public static string Normalize(string? value)
    {
        // Trimming and lowercasing let " Perfetto " match; a null value stays null and falls
        // through to the default.
        string? normalized = value?.Trim().ToLowerInvariant();
        if (normalized == Perfetto)
        {
            return Perfetto;
        }

        if (normalized == Disabled)
        {
            return Disabled;
        }

        // Any unrecognized value, including null, empty or a misspelling, maps to KGSL rather than
        // failing.
        return Kgsl;
    }
}
