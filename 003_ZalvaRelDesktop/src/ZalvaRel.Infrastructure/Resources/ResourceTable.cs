using System.Globalization;
using System.IO;
using App.Resources;
using Microsoft.VisualBasic.FileIO;

namespace JsonContexts;

/// <summary>
/// Provides read-only access to a UTF-8 text-resource table.
/// </summary>
internal sealed class ResourceTable
{
    private readonly IReadOnlyDictionary<int, string> _resourcesById;

    // Reads client text resources from the supplied file path.
    public ResourceTable(string csvPath)
    {
        _resourcesById = LoadResources(csvPath);
    }

    // Creates a resource table directly from already loaded values.
    internal ResourceTable(IEnumerable<KeyValuePair<int, string>> values)
    {
        // A duplicate key makes ToDictionary throw ArgumentException.
        _resourcesById = values.ToDictionary(static pair => pair.Key, static pair => pair.Value);
    }

    /// <summary>
    /// Gets a client text resource by its numeric identifier.
    /// </summary>
    public string Lookup(int resourceId)
    {
        // A missing id throws, with the id formatted invariantly as the message.
        // LocalizationService.Get returns empty text instead.
        if (!_resourcesById.TryGetValue(resourceId, out var value))
        {
            throw new KeyNotFoundException(resourceId.ToString(CultureInfo.InvariantCulture));
        }

        return value;
    }

    // Loads whole CSV records into an immutable numeric lookup table.
    private static IReadOnlyDictionary<int, string> LoadResources(string csvPath)
    {
        if (!File.Exists(csvPath))
        {
            throw new FileNotFoundException(StringTable.ResourceString319(), csvPath);
        }

        Dictionary<int, string> values = [];
        using TextFieldParser parser = new(csvPath, System.Text.Encoding.UTF8)
        {
            TextFieldType = FieldType.Delimited,
            HasFieldsEnclosedInQuotes = true,
            TrimWhiteSpace = false
        };
        parser.SetDelimiters(StringTable.ResourceString320());

        Dictionary<string, int> columns = (parser.ReadFields()
                ?? throw new InvalidDataException(StringTable.ResourceString321()))
            .Select((name, index) => new { Name = name.Trim('\uFEFF'), Index = index })
            .ToDictionary(item => item.Name, item => item.Index, StringComparer.Ordinal);

        // Only the id and text columns are required; any other columns are ignored.
        if (!columns.TryGetValue(StringTable.ResourceString322(), out int idColumn)
            || !columns.TryGetValue(StringTable.ResourceString323(), out int textColumn))
        {
            throw new InvalidDataException(StringTable.ResourceString324());
        }

        while (!parser.EndOfData)
        {
            string[]? fields = parser.ReadFields();
            if (fields is null || fields.Length == 0 || fields.All(string.IsNullOrEmpty))
            {
                continue;
            }

            string rawId = GetField(fields, idColumn);
            // Ids must be positive invariant-culture Int32 values. Overflow and zero both reject
            // the whole table.
            if (!int.TryParse(rawId, NumberStyles.Integer, CultureInfo.InvariantCulture, out int resourceId) || resourceId <= 0)
            {
                throw new InvalidDataException(StringTable.ResourceString325());
            }

            // A duplicate id fails the load instead of keeping either value.
            if (!values.TryAdd(resourceId, GetField(fields, textColumn)))
            {
                throw new InvalidDataException(StringTable.ResourceString326());
            }
        }

        return values;
    }

    // Protects read paths when a CSV row contains fewer columns than the header.
    private static string GetField(IReadOnlyList<string> fields, int column)
    {
        // A column index beyond a short row yields empty text.
        return column < fields.Count ? fields[column] : string.Empty;
    }
}
