/*
 * Maps positive resource ids to their source text, the text a caller passes to GetSourceText
 * lookups. Initialize loads a given catalog and swaps it in under Sync; otherwise the first lookup
 * resolves the localized catalog under the application base directory and loads it once. A
 * protected catalog is read with ClientProtectedResourcePayload.ReadLocalizedEntries and reduced
 * to its SourceText values. Any other file is parsed as delimited text keyed by the id and text
 * header columns. Failed loads leave the previously published map unchanged.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.VisualBasic.FileIO;

namespace ZalvaRel.Contracts.Resources;

/// <summary>
/// 載入到用戶端執行階段的在地化來源文字。
/// </summary>
public static class ClientTextResourceRuntime
{
    /// <summary>
    /// Serializes publication in Initialize with the lazy load in EnsureInitialized.
    /// </summary>
    private static readonly object Sync = new();
    private static IReadOnlyDictionary<int, string>? s_sourceTexts;

    /// <summary>
    /// 初始化 內部 狀態。
    /// </summary>
    public static void Initialize(string catalogPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(catalogPath);
        // Parsing happens before the lock is taken, so a failing catalog throws without replacing
        // the current map.
        var sourceTexts = LoadCatalog(catalogPath);
        lock (Sync)
        {
            s_sourceTexts = sourceTexts;
        }
    }

    /// <summary>
    /// 取得指定資源識別碼的來源文字。
    /// </summary>
    public static string GetSourceText(int resourceId)
    {
        // Reads the field without locking; EnsureInitialized runs only while nothing is loaded,
        // and an unknown id throws with the id in invariant digits.
        if (!(s_sourceTexts ?? EnsureInitialized()).TryGetValue(resourceId, out var sourceText))
        {
            throw new KeyNotFoundException(resourceId.ToString(CultureInfo.InvariantCulture));
        }

        return sourceText;
    }

    private static IReadOnlyDictionary<int, string> EnsureInitialized()
    {
        lock (Sync)
        {
            // Re-checked under the lock in case Initialize or another caller stored a map
            // meanwhile.
            if (s_sourceTexts is not null)
            {
                return s_sourceTexts;
            }

            // On failure the field stays null, so a later lookup retries the load.
            s_sourceTexts = LoadCatalog(ClientResourceCatalogLocator.ResolveLocalizedCatalogPath(AppContext.BaseDirectory));
            return s_sourceTexts;
        }
    }

    private static IReadOnlyDictionary<int, string> LoadCatalog(string path)
    {
        if (ClientProtectedResourcePayload.IsProtectedPayload(path))
        {
            // ReadLocalizedEntries already rejects duplicate ids, so this ToDictionary does not
            // meet a repeated key; the English, Chinese, domain and kind fields are dropped.
            return ClientProtectedResourcePayload.ReadLocalizedEntries(path)
                .ToDictionary(entry => entry.ResourceId, entry => entry.SourceText);
        }

        if (!File.Exists(path))
        {
            throw new FileNotFoundException(SharedClientResourceResources.Text("NineCellSourceFileNotFound"), path);
        }

        var sourceTexts = new Dictionary<int, string>();
        using var parser = new TextFieldParser(path, System.Text.Encoding.UTF8)
        {
            TextFieldType = FieldType.Delimited,
            HasFieldsEnclosedInQuotes = true,
            TrimWhiteSpace = false
        };
        parser.SetDelimiters(SharedClientResourceResources.Text("SharedClients_Literals_CatalogDelimiter"));
        var header = parser.ReadFields()
            ?? throw new InvalidDataException(SharedClientResourceResources.Text("NineCellSourceHeaderEmpty"));
        // U+FEFF is stripped so a byte order mark on the first column name does not hide it, and a
        // repeated header name throws from ToDictionary.
        var headerIndex = header
            .Select((name, index) => new { Name = name.Trim('\uFEFF'), Index = index })
            .ToDictionary(item => item.Name, item => item.Index, StringComparer.Ordinal);
        // Both columns must exist, matched ordinally and case-sensitively.
        if (!headerIndex.TryGetValue(SharedClientResourceResources.Text("ResourceId"), out var idIndex)
            || !headerIndex.TryGetValue(SharedClientResourceResources.Text("Text"), out var textIndex))
        {
            throw new InvalidDataException(SharedClientResourceResources.Text("NineCellSourceHeaderInvalid"));
        }

        while (!parser.EndOfData)
        {
            var textFields = parser.ReadFields();
            // Empty rows are skipped so trailing blank lines do not fail the id check.
            if (textFields is null || textFields.Length == 0 || textFields.All(string.IsNullOrEmpty))
            {
                continue;
            }

            // Ids must parse as invariant integers and be greater than zero; "0", "-1" and an
            // empty cell all reject the file.
            if (!int.TryParse(GetField(textFields, idIndex), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var id)
                || id <= 0)
            {
                throw new InvalidDataException(SharedClientResourceResources.Text("NineCellSourceIdInvalid"));
            }

            // A second row with the same id rejects the file instead of overwriting the first.
            if (!sourceTexts.TryAdd(id, GetField(textFields, textIndex)))
            {
                throw new InvalidDataException(SharedClientResourceResources.Text("NineCellSourceIdDuplicated"));
            }
        }

        return sourceTexts;
    }

    /// <summary>
    /// Returns an empty string for cells beyond a short row.
    /// </summary>
    private static string GetField(IReadOnlyList<string> fields, int index)
        => index < fields.Count ? fields[index] : System.String.Empty;
}
