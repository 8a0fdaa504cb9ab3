/*
 * Keeps in code the names and messages that must be known before any protected catalog is read:
 * the kind byte of a catalog payload, the runtime catalog file names, and a table of loader texts
 * looked up by key.
 */
namespace ZalvaRel.Contracts.Resources;

/// <summary>
/// Kind byte written after the schema version of a protected catalog payload.
/// </summary>
internal enum PayloadKind : byte
{
    /// <summary>
    /// These numbers are stored in payloads, so renumbering changes the kind that existing payloads
    /// are read as.
    /// </summary>
    LocalizedCatalog = 1,
    InvariantCatalog = 2
}

/// <summary>
/// File names of the protected runtime catalogs.
/// </summary>
public static class ClientProtectionConstants
{
    public const string RuntimeFileExtension = ".pkr";
    /// <summary>
    /// Resolves to "ui-text-catalog.pkr", and the invariant name below likewise becomes
    /// "protected-string-catalog.pkr".
    /// </summary>
    public const string LocalizedRuntimeResourceFileName = "ui-text-catalog" + RuntimeFileExtension;
    public const string InvariantRuntimeResourceFileName = "protected-string-catalog" + RuntimeFileExtension;
}

/// <summary>
/// Bootstrap texts of the catalog runtime; they cannot come from the catalogs they load.
/// </summary>
public static class SharedClientResourceResources
{
    private static readonly Dictionary<string, string> Texts = new(StringComparer.Ordinal)
    {
        ["ClientResourceLocalizedSourceFileName"] = "ui-text-catalog.csv",
        ["ClientResourceInvariantSourceFileName"] = "protected-string-catalog.csv",
        ["SharedClients_Literals_CatalogDelimiter"] = ",",
        ["ResourceId"] = "ResourceId",
        ["Text"] = "Text",
        ["NineCellResourceFileNotFound"] = "The protected resource catalog was not found.",
        ["NineCellTextResourceFileNotFound"] = "The string catalog was not found.",
        ["NineCellTextResourceHeaderEmpty"] = "The string catalog has no header line.",
        ["NineCellTextResourceHeaderInvalid"] = "The string catalog header must contain ResourceId and Text.",
        ["NineCellTextResourceIdInvalid"] = "The string catalog contains an invalid resource id.",
        ["NineCellTextResourceIdDuplicated"] = "The string catalog contains a duplicated resource id.",
        ["NineCellSourceFileNotFound"] = "The text catalog was not found.",
        ["NineCellSourceHeaderEmpty"] = "The text catalog has no header line.",
        ["NineCellSourceHeaderInvalid"] = "The text catalog header must contain ResourceId and Text.",
        ["NineCellSourceIdInvalid"] = "The text catalog contains an invalid resource id.",
        ["NineCellSourceIdDuplicated"] = "The text catalog contains a duplicated resource id."
    };

    /// <summary>
    /// An unknown key comes back as the text itself, so Text("Missing") gives "Missing" and a
    /// misspelt key shows up rather than failing. A null key makes TryGetValue throw
    /// ArgumentNullException.
    /// </summary>
    public static string Text(string key) => Texts.TryGetValue(key, out var text) ? text : key;
}
