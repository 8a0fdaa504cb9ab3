/*
 * Holds ten strings as one byte table, which the static constructor decodes in place before any
 * getter can run, XORing each byte with its index and 170. Each GetStringN decodes a fixed offset
 * and length as UTF-8 and caches the result in its own slot, so later calls skip decoding.
 */
namespace LocalizedText;

internal class TextTable
{
    internal static byte[] encodedBytes;
    internal static string?[] cachedStrings;

    static TextTable()
    {
        cachedStrings = new string?[10];
        encodedBytes = new byte[]
        {
            235, 222, 220, 198, 195, 206, 216, 196, 205, 205, 232, 206, 213, 211, 235, 213, 206, 210, 215, 215,
            205, 159, 199, 157, 240, 210, 195, 212, 242, 222, 198, 208, 233, 255, 231, 251, 247, 175, 177, 173,
            174, 163, 193, 229, 228, 215, 229, 241, 242, 187, 165, 185, 178, 191, 206, 248, 226, 252, 227, 248,
            226, 248, 230, 236, 184, 132, 135, 157, 206, 210, 204, 193, 194, 176, 133, 146, 149, 142, 139, 139,
            182, 148, 159, 169, 159, 139, 148, 221, 207, 211, 220, 209, 191, 152, 135, 167, 191, 165, 188, 160,
            163, 170, 142, 172, 161, 168, 165, 175, 162, 231, 249, 229, 179, 180, 171, 134, 189, 172, 180, 188,
            160, 163, 143, 191, 183, 163, 189, 163, 79, 4, 76, 72, 90, 78, 3, 65, 77, 64, 65, 77,
            9, 83, 73, 85, 115, 84, 75, 106, 95, 82, 76, 81, 91, 93, 87, 114, 89, 90, 68, 89,
            111, 127, 97, 102, 96
        };

        for (var index = 0; index < encodedBytes.Length; index++)
        {
            // The key depends on each byte's position, so inserting or removing a byte changes the
            // decoded value of every byte after it.
            encodedBytes[index] = (byte)(encodedBytes[index] ^ index ^ 170);
        }
    }

    /// <summary>
    /// The ranges sit back to back: 0+21=21, 21+3=24, and so on up to 144+21=165, which is the
    /// table's length. Changing one length means shifting every later offset.
    /// </summary>
    public static string GetString0() => cachedStrings[0] ?? DecodeAndCache(0, 0, 21);

    public static string GetString1() => cachedStrings[1] ?? DecodeAndCache(1, 21, 3);

    public static string GetString2() => cachedStrings[2] ?? DecodeAndCache(2, 24, 16);

    public static string GetString3() => cachedStrings[3] ?? DecodeAndCache(3, 40, 12);

    public static string GetString4() => cachedStrings[4] ?? DecodeAndCache(4, 52, 19);

    public static string GetString5() => cachedStrings[5] ?? DecodeAndCache(5, 71, 19);

    public static string GetString6() => cachedStrings[6] ?? DecodeAndCache(6, 90, 22);

    public static string GetString7() => cachedStrings[7] ?? DecodeAndCache(7, 112, 17);

    public static string GetString8() => cachedStrings[8] ?? DecodeAndCache(8, 129, 15);

    public static string GetString9() => cachedStrings[9] ?? DecodeAndCache(9, 144, 21);

    /// <summary>
    /// The range must lie within encodedBytes, or GetString throws.
    /// </summary>
    private static string DecodeAndCache(int slot, int offset, int length)
    {
        var text = System.Text.Encoding.UTF8.GetString(encodedBytes, offset, length);
        cachedStrings[slot] = text;
        return text;
    }
}
