/*
 * Maps a raw GPU model string to a canonical "AdrenoNNN" name, or to "Unknown". Normalize trims
 * the input and accepts it only if it starts with "Adreno" in any case or is all digits. It then
 * takes the first run of digits through ExtractNumeric and requires exactly three of them. The
 * rebuilt name is returned only when the Known set contains it.
 */
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.Infrastructure.Android.GpuCounters;

public static class AdrenoGpuIdentityResolver
{
    /// <summary>
    /// Names come from resource lookups by id. Matching is ordinal and case-sensitive, so only the
    /// exact "Adreno" casing built in Normalize can match.
    /// </summary>
    private static readonly HashSet<string> Known = new(StringComparer.Ordinal)
    {
        ClientInvariantResourceRuntime.Get(1564957033), ClientInvariantResourceRuntime.Get(1613766044),
        ClientInvariantResourceRuntime.Get(1354573866), ClientInvariantResourceRuntime.Get(1395544853),
        ClientInvariantResourceRuntime.Get(1432463975), ClientInvariantResourceRuntime.Get(1436443750),
        ClientInvariantResourceRuntime.Get(1425167589), ClientInvariantResourceRuntime.Get(1394513478),
        ClientInvariantResourceRuntime.Get(1426106326), ClientInvariantResourceRuntime.Get(1519611112),
        ClientInvariantResourceRuntime.Get(1691471253), ClientInvariantResourceRuntime.Get(1610910376),
        ClientInvariantResourceRuntime.Get(1325904065), ClientInvariantResourceRuntime.Get(1664200350),
        ClientInvariantResourceRuntime.Get(1406926733), ClientInvariantResourceRuntime.Get(1565245926),
        ClientInvariantResourceRuntime.Get(1323117481), ClientInvariantResourceRuntime.Get(1442779904),
        ClientInvariantResourceRuntime.Get(1625496834), ClientInvariantResourceRuntime.Get(1404242957),
        ClientInvariantResourceRuntime.Get(1397948139), ClientInvariantResourceRuntime.Get(1532988982),
        ClientInvariantResourceRuntime.Get(1425695996), ClientInvariantResourceRuntime.Get(1352455486),
        ClientInvariantResourceRuntime.Get(1550912403), ClientInvariantResourceRuntime.Get(1574348493),
        ClientInvariantResourceRuntime.Get(1410443079), ClientInvariantResourceRuntime.Get(1684205467),
        ClientInvariantResourceRuntime.Get(1452372867), ClientInvariantResourceRuntime.Get(1405544587),
        ClientInvariantResourceRuntime.Get(1685476108), ClientInvariantResourceRuntime.Get(1474472179),
        ClientInvariantResourceRuntime.Get(1670838169), ClientInvariantResourceRuntime.Get(1535227312),
        ClientInvariantResourceRuntime.Get(1527235756), ClientInvariantResourceRuntime.Get(1435297430),
        ClientInvariantResourceRuntime.Get(1436508572), ClientInvariantResourceRuntime.Get(1349916629),
        ClientInvariantResourceRuntime.Get(1600329134), ClientInvariantResourceRuntime.Get(1667856518),
        ClientInvariantResourceRuntime.Get(1318331210), ClientInvariantResourceRuntime.Get(1303416140),
        ClientInvariantResourceRuntime.Get(1454291993), ClientInvariantResourceRuntime.Get(1661631458),
        ClientInvariantResourceRuntime.Get(1431188715), ClientInvariantResourceRuntime.Get(1504928658),
        ClientInvariantResourceRuntime.Get(1509574503), ClientInvariantResourceRuntime.Get(1568652435),
        ClientInvariantResourceRuntime.Get(1569313502), ClientInvariantResourceRuntime.Get(1483685903),
        ClientInvariantResourceRuntime.Get(1411845531), ClientInvariantResourceRuntime.Get(1641942602)
    };

    public static string Normalize(string? rawName)
    {
        // Null, empty and whitespace-only input all yield "Unknown", so callers never receive
        // null.
        if (string.IsNullOrWhiteSpace(rawName))
        {
            return "Unknown";
        }

        var v = rawName.Trim();
        // An all-digit string such as "640" is accepted as a bare model number. Anything else, for
        // example "Mali-G78", falls through to "Unknown".
        if (v.StartsWith("Adreno", StringComparison.OrdinalIgnoreCase)
            || v.All(char.IsDigit))
        {
            var numeric = ExtractNumeric(v);
            // Exactly three digits are required: "Adreno 7400" extracts "7400" and "Adreno 6xx"
            // extracts "6", and both give "Unknown".
            if (numeric.Length != 3)
            {
                return "Unknown";
            }

            // Example: " adreno 640 " trims to "adreno 640", extracts "640" and becomes
            // "Adreno640", which is returned only if Known lists it.
            var gpu = string.Format(System.Globalization.CultureInfo.CurrentCulture, "Adreno{0}", numeric);
            return Known.Contains(gpu) ? gpu : "Unknown";
        }

        return "Unknown";
    }

    private static string ExtractNumeric(string v)
    {
        // Finds the first digit. char.IsDigit accepts any Unicode decimal digit, not just ASCII.
        var idx = -1;
        for (var i = 0; i < v.Length; i++)
        {
            if (char.IsDigit(v[i]))
            {
                idx = i;
                break;
            }
        }

        if (idx < 0)
        {
            return string.Empty;
        }

        // Only the first contiguous run is taken, so "Adreno 6 40" yields "6".
        var end = idx;
        while (end < v.Length && char.IsDigit(v[end]))
        {
            end++;
        }

        return v[idx..end];
    }
}
