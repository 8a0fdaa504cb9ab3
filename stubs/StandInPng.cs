// Small RGB PNG images drawn in code, for the stand-in phones' screenshots and app icons (stubs/FakeAdb, stubs/IosDevice).
using System.IO.Compression;

namespace ZalvaRel.Stubs;

internal static class StandInPng
{
    /// <summary>Encodes a width x height RGB PNG, a vertical gradient tinted by <paramref name="tint"/>.</summary>
    internal static byte[] Encode(int width, int height, int tint)
    {
        var rows = new MemoryStream();
        using (var zlib = new ZLibStream(rows, CompressionLevel.Fastest, leaveOpen: true))
        {
            for (var y = 0; y < height; y++)
            {
                zlib.WriteByte(0);
                for (var x = 0; x < width; x++)
                {
                    zlib.Write([(byte)tint, (byte)(255 * y / height), (byte)(255 * x / width)]);
                }
            }
        }

        var png = new MemoryStream();
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10]);
        WriteChunk(png, "IHDR", [.. BigEndian(width), .. BigEndian(height), 8, 2, 0, 0, 0]);
        WriteChunk(png, "IDAT", rows.ToArray());
        WriteChunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void WriteChunk(Stream png, string type, byte[] data)
    {
        byte[] typed = [.. System.Text.Encoding.ASCII.GetBytes(type), .. data];
        var crc = 0xFFFFFFFFu;
        foreach (var b in typed)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++)
            {
                crc = (crc >> 1) ^ (0xEDB88320u & (0u - (crc & 1)));
            }
        }

        png.Write(BigEndian(data.Length));
        png.Write(typed);
        png.Write(BigEndian((int)~crc));
    }

    private static byte[] BigEndian(int value) => [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];
}
