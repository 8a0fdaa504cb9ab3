using System.IO;

namespace ZalvaRel.Contracts.Resources;

/// <summary>
/// Resolves protected or source resource catalog files for client runtime startup.
/// </summary>
public static class ClientResourceCatalogLocator
{
    private const string LocalizationDirectoryName = "localization";
    private const string LegacyLocalizedCatalogName = "ui-text-catalog.pkr";
    private const string LegacyLocalizedSourceCatalogName = "ui-text-catalog.csv";
    private const string LegacyInvariantCatalogName = "protected-string-catalog.pkr";
    private const string LegacyInvariantSourceCatalogName = "protected-string-catalog.csv";

    /// <summary>
    /// Resolves the runtime localized client resource catalog.
    /// </summary>
    public static string ResolveLocalizedCatalogPath(string baseDirectory)
        => Resolve(baseDirectory, ClientProtectionConstants.LocalizedRuntimeResourceFileName,
            SharedClientResourceResources.Text("ClientResourceLocalizedSourceFileName"));

    /// <summary>
    /// Resolves the runtime single-language client resource catalog.
    /// </summary>
    public static string ResolveInvariantCatalogPath(string baseDirectory)
        => Resolve(baseDirectory, ClientProtectionConstants.InvariantRuntimeResourceFileName,
            SharedClientResourceResources.Text("ClientResourceInvariantSourceFileName"));

    /// <summary>
    /// The encrypted runtime file is tried before the source CSV. If neither exists, the protected
    /// path is returned so the loader's not-found error names it.
    /// </summary>
    private static string Resolve(string baseDirectory, string runtimeFileName, string sourceFileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(baseDirectory);
        // This may redirect to the Runtime subdirectory before "localization" is appended.
        baseDirectory = ClientRuntimeLayout.ResolveRuntimeDirectory(baseDirectory);
        var localizationDirectory = Path.Combine(baseDirectory, LocalizationDirectoryName);
        var protectedPath = Path.Combine(localizationDirectory, runtimeFileName);
        if (File.Exists(protectedPath))
        {
            return protectedPath;
        }

        var repositoryPath = Path.Combine(localizationDirectory, sourceFileName);
        return File.Exists(repositoryPath) ? repositoryPath : protectedPath;
    }
}

/// <summary>
/// Selects the client runtime output layout.
/// </summary>
public static class ClientRuntimeLayout
{
    /// <summary>
    /// Portable runtime directory beneath a product and host startup directory.
    /// </summary>
    public const string PortableRuntimeDirectoryName = "Runtime";

    /// <summary>
    /// Chooses the portable runtime directory. Direct tooling can still initialize from its base directory.
    /// </summary>
    public static string ResolveRuntimeDirectory(string baseDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(baseDirectory);
        var runtimeDirectory = Path.Combine(baseDirectory, PortableRuntimeDirectoryName);
        // Without a Runtime subdirectory, the given directory is used unchanged.
        return Directory.Exists(runtimeDirectory) ? runtimeDirectory : baseDirectory;
    }
}
