/*
 * Computes two string hashes, each returned as a double and each 0 for null or empty input. One is
 * a seed-17, multiply-by-31 hash and the other is 32-bit FNV-1a over UTF-16 chars.
 */
namespace App.Capture;

internal static class StringHashing
{
    public static double ComputeSimpleHash(string? line)
    {
        if (string.IsNullOrEmpty(line))
        {
            return 0d;
        }

        int hash = 17;
        foreach (char c in line)
        {
            // The int arithmetic wraps when unchecked, so long strings can give negative results;
            // for example, "a" gives 17 * 31 + 97 = 624.
            hash = hash * 31 + c;
        }

        return hash;
    }

    public static double ComputeFnv1aHash(string? line)
    {
        if (string.IsNullOrEmpty(line))
        {
            return 0d;
        }

        // The standard 32-bit FNV-1a offset basis; the result stays unsigned, in 0..2^32-1.
        uint hash = 2166136261;
        foreach (char c in line)
        {
            // Each whole 16-bit char is XORed in, not each byte, so chars above 255 hash
            // differently from byte-wise FNV-1a.
            hash ^= c;
            hash *= 16777619;
        }

        return hash;
    }
}
