/*
 * Formats numbers as sizes. When the suffix names a known unit, the value is scaled down by 1024
 * per step through the unit table. Otherwise the value is printed with the suffix appended
 * unchanged. TryParseSize splits the suffix at the first slash and matches the part before it,
 * case-insensitively, to a unit index. It keeps the slash part so that part can be appended after
 * the scaled unit. IsKnownUnit runs the same parse as a yes-or-no check.
 */
using System;
using System.Globalization;
using App.Resources;
using ZalvaRel.Contracts.Resources;

namespace JsonContexts;

internal static class SizeFormatter
{
    /// <summary>
    /// The order matters because positions match the indexes TryParseSize returns, and each step up
    /// the table is one division by 1024.
    /// </summary>
    private static readonly string[] sizeUnits = [StringTable.ResourceString460(), StringTable.ResourceString463(), StringTable.ResourceString464(), StringTable.ResourceString465(), StringTable.ResourceString466()];

    public static string FormatSize(double value, string suffix = "")
    {
        string formatted = default;
        if (TryFormatSize(value, suffix, out formatted))
        {
            return formatted;
        }

        // An empty or unknown suffix leaves the value unscaled, formatted with the same invariant
        // pattern.
        return value.ToString(ClientInvariantResourceRuntime.Get(1451849544), CultureInfo.InvariantCulture) + suffix;
    }

    public static bool IsKnownUnit(string suffix)
    {
        int value = default;
        string value2 = default;
        return TryParseSize(suffix, out value, out value2);
    }

    private static bool TryFormatSize(double value, string suffix, out string formatted)
    {
        int divisor = default;
        string value2 = default;
        if (!TryParseSize(suffix, out divisor, out value2))
        {
            formatted = string.Empty;
            return false;
        }

        double value3 = value;
        // Scaling starts from the parsed index and stops at the last unit. For example, 3,145,728
        // with an index-0 suffix divides twice to 3 at index 2. Because Math.Abs is used, negative
        // values scale too.
        while (Math.Abs(value3) >= 1024 && divisor < sizeUnits.Length - 1)
        {
            value3 /= 1024;
            divisor++;
        }

        formatted = value3.ToString(ClientInvariantResourceRuntime.Get(1451849544), CultureInfo.InvariantCulture) + StringTable.ResourceString213() + sizeUnits[divisor] + value2;
        return true;
    }

    private static bool TryParseSize(string suffix, out int unitIndex, out string normalizedSuffix)
    {
        unitIndex = -1;
        normalizedSuffix = string.Empty;
        if (string.IsNullOrWhiteSpace(suffix))
        {
            return false;
        }

        string text = suffix.Trim();
        int num = text.IndexOf('/');
        // The text before the first slash is the unit, and the rest of the text, slash included,
        // becomes the normalized suffix.
        string text2 = ((num >= 0) ? text[..num] : text);
        string text3;
        if (num < 0)
        {
            text3 = string.Empty;
        }
        else
        {
            string text4 = text;
            int num2 = num;
            text3 = text4[num2..];
        }

        normalizedSuffix = text3;
        // Matching is done against the upper-cased unit text. Three different spellings all map to
        // index 0.
        string unit = text2.ToUpperInvariant();
        int num3;
        if (unit == StringTable.ResourceString460() || unit == StringTable.ResourceString461() || unit == StringTable.ResourceString462())
        {
            num3 = 0;
        }
        else if (unit == StringTable.ResourceString463())
        {
            num3 = 1;
        }
        else if (unit == StringTable.ResourceString464())
        {
            num3 = 2;
        }
        else if (unit == StringTable.ResourceString465())
        {
            num3 = 3;
        }
        else if (unit == StringTable.ResourceString466())
        {
            num3 = 4;
        }
        else
        {
            num3 = -1;
        }

        unitIndex = num3;
        // Any unmatched unit gives -1 and false, yet normalizedSuffix has already been set.
        return unitIndex >= 0;
    }
}
