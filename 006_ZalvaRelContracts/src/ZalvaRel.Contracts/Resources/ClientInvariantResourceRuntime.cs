/*
 * Holds one process-wide map from positive integer resource ids to text. Initialize fills it from
 * a given catalog path, and otherwise the first Get fills it lazily from the invariant catalog
 * found under the application base directory. LoadCatalog chooses the format by file extension:
 * protected payloads go to ClientProtectedResourcePayload.ReadInvariantEntries, and any other file
 * is parsed as delimited text whose header row names the id and text columns. The whole map is
 * built before it is published under Sync, and a later Initialize replaces whatever was loaded
 * before.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.VisualBasic.FileIO;

namespace ZalvaRel.Contracts.Resources;

/// <summary>
/// 載入到執行階段的單一語言用戶端文字資源。
/// </summary>
public static class ClientInvariantResourceRuntime
{
    /// <summary>
    /// Guards the swap in Initialize and the check-then-load in EnsureInitialized, so concurrent
    /// first calls load the catalog once.
    /// </summary>
    private static readonly object Sync = new();
    private static IReadOnlyDictionary<int, string>? s_entries;

    /// <summary>
    /// 初始化 內部 狀態。
    /// </summary>
    public static void Initialize(string catalogPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(catalogPath);
        // The catalog is parsed outside the lock, so a failed parse throws before s_entries
        // changes and the map already loaded stays in use.
        var entries = LoadCatalog(catalogPath);
        lock (Sync)
        {
            s_entries = entries;
        }
    }

    /// <summary>
    /// 取得指定資源識別碼的文字。
    /// </summary>
    public static string Get(int resourceId)
    {
        // The fast path reads the field without locking and falls back to EnsureInitialized only
        // while nothing is loaded; an unknown id throws KeyNotFoundException whose message is the
        // id in invariant digits, e.g. 42 gives "42".
        if (!(s_entries ?? EnsureInitialized()).TryGetValue(resourceId, out var text))
        {
            throw new KeyNotFoundException(resourceId.ToString(CultureInfo.InvariantCulture));
        }

        return text;
    }

    private static IReadOnlyDictionary<int, string> EnsureInitialized()
    {
        lock (Sync)
        {
            // Checked again under the lock because another thread or Initialize may have stored a
            // map while this caller waited.
            if (s_entries is not null)
            {
                return s_entries;
            }

            // If loading throws, s_entries stays null, so the next Get attempts the load again.
            s_entries = LoadCatalog(ClientResourceCatalogLocator.ResolveInvariantCatalogPath(AppContext.BaseDirectory));
            return s_entries;
        }
    }

    private static IReadOnlyDictionary<int, string> LoadCatalog(string path)
    {
        // The choice rests on the extension alone, and the protected reader does its own existence
        // check.
        if (ClientProtectedResourcePayload.IsProtectedPayload(path))
        {
            return ClientProtectedResourcePayload.ReadInvariantEntries(path);
        }

        if (!File.Exists(path))
        {
            throw new FileNotFoundException(SharedClientResourceResources.Text("NineCellTextResourceFileNotFound"), path);
        }

        var entries = new Dictionary<int, string>();
        using var parser = new TextFieldParser(path, System.Text.Encoding.UTF8)
        {
            TextFieldType = FieldType.Delimited,
            HasFieldsEnclosedInQuotes = true,
            TrimWhiteSpace = false
        };
        parser.SetDelimiters(SharedClientResourceResources.Text("SharedClients_Literals_CatalogDelimiter"));
        var header = parser.ReadFields()
            ?? throw new InvalidDataException(SharedClientResourceResources.Text("NineCellTextResourceHeaderEmpty"));
        // Trimming U+FEFF lets the first column match when a byte order mark sticks to its name; a
        // repeated header name makes ToDictionary throw.
        var headerIndex = header
            .Select((name, index) => new { Name = name.Trim('\uFEFF'), Index = index })
            .ToDictionary(item => item.Name, item => item.Index, StringComparer.Ordinal);
        // Header names are matched ordinally and case-sensitively; both columns are required, may
        // appear in any order, and other columns are ignored.
        if (!headerIndex.TryGetValue(SharedClientResourceResources.Text("ResourceId"), out var idIndex)
            || !headerIndex.TryGetValue(SharedClientResourceResources.Text("Text"), out var textIndex))
        {
            throw new InvalidDataException(SharedClientResourceResources.Text("NineCellTextResourceHeaderInvalid"));
        }

        while (!parser.EndOfData)
        {
            var textFields = parser.ReadFields();
            // Blank lines and rows whose cells are all empty are skipped instead of being reported
            // as bad ids.
            if (textFields is null || textFields.Length == 0 || textFields.All(string.IsNullOrEmpty))
            {
                continue;
            }

            // A missing, non-numeric, zero or negative id rejects the whole file, e.g. "0", "-3"
            // or "abc".
            if (!int.TryParse(GetField(textFields, idIndex), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var id)
                || id <= 0)
            {
                throw new InvalidDataException(SharedClientResourceResources.Text("NineCellTextResourceIdInvalid"));
            }

            // A repeated id rejects the file rather than letting a later row overwrite an earlier
            // one.
            if (!entries.TryAdd(id, GetField(textFields, textIndex)))
            {
                throw new InvalidDataException(SharedClientResourceResources.Text("NineCellTextResourceIdDuplicated"));
            }
        }

        return entries;
    }

    /// <summary>
    /// Cells past the end of a short row read as empty: an empty text is kept, while an empty id
    /// fails the parse above.
    /// </summary>
    private static string GetField(IReadOnlyList<string> fields, int index)
        => index < fields.Count ? fields[index] : System.String.Empty;
}
