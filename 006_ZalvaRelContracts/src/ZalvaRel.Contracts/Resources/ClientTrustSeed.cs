/*
 * Computes the catalog key from constant seed and mask words plus a context string, so every call
 * in any process returns the same 32 bytes. Each call returns a new array, which
 * ClientProtectedResourcePayload clears after use.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace ZalvaRel.Contracts.Resources;

/// <summary>
/// Derives the key used for protected client resource catalogs.
/// </summary>
internal static class ClientTrustSeed
{
    private const string KeyContext = "KEY_CONTEXT_PLACEHOLDER";
    private static readonly uint[] SeedWords = { 0x00000000u, 0x00000000u, 0x00000000u, 0x00000000u };
    private static readonly uint[] MaskWords = { 0x00000000u, 0x00000000u, 0x00000000u, 0x00000000u };

    internal static byte[] CreateKey()
    {
        var material = new byte[SeedWords.Length * 4];
        for (var index = 0; index < SeedWords.Length; index++)
        {
            // Word i pairs seed word i with mask word from the opposite end, rotated left by i + 5
            // bits, and XORs in (i + 1) * 0x9E3779B9 with uint wraparound.
            var mask = RotateLeft(MaskWords[MaskWords.Length - 1 - index], index + 5);
            BinaryPrimitives.WriteUInt32LittleEndian(material.AsSpan(index * 4, 4),
                SeedWords[index] ^ mask ^ (0x9E3779B9u * (uint)(index + 1)));
        }

        var context = Encoding.UTF8.GetBytes(KeyContext);
        var combined = new byte[material.Length + context.Length];
        Buffer.BlockCopy(material, 0, combined, 0, material.Length);
        Buffer.BlockCopy(context, 0, combined, material.Length, context.Length);
        // SHA-256 over the material followed by the context yields 32 bytes, the AES-256 key size;
        // both intermediate buffers are then cleared.
        var key = SHA256.HashData(combined);
        CryptographicOperations.ZeroMemory(material);
        CryptographicOperations.ZeroMemory(combined);
        return key;
    }

    /// <summary>
    /// Callers pass counts 5 to 8, so the right shift is 24 to 27 bits and stays within range.
    /// </summary>
    private static uint RotateLeft(uint value, int count)
        => value << count | value >> (32 - count);
}
