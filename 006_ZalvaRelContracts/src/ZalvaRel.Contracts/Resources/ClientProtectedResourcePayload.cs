/*
 * Stores a resource catalog as one binary file. Entries are serialized with BinaryWriter,
 * GZip-compressed, and encrypted with AES-GCM under the key from ClientTrustSeed.CreateKey. The
 * file is 4 magic bytes, a version byte, a kind byte, a little-endian int32 ciphertext length, a
 * 12-byte nonce, a 16-byte tag, and then the ciphertext. Magic, version and kind are also passed
 * as associated data, so a file of one kind fails authentication when read as the other. Readers
 * go through OpenReader, read a bounded entry count and length-prefixed UTF-8 strings, and finally
 * require that no bytes remain.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace ZalvaRel.Contracts.Resources;

/// <summary>
/// Reads and writes AES-GCM encrypted, GZip-compressed client resource catalogs.
/// </summary>
public static class ClientProtectedResourcePayload
{
    private static readonly byte[] MagicBytes = "PKRP"u8.ToArray();
    /// <summary>
    /// OpenReader rejects any file whose version byte differs from this value.
    /// </summary>
    private const byte SchemaVersion = 1;
    private const int IvLength = 12;
    private const int TagLength = 16;
    /// <summary>
    /// Bounds the entry count on both read and write before it is used as a collection capacity.
    /// </summary>
    private const int MaximumEntries = 100_000;
    /// <summary>
    /// Caps each encoded string at 16 * 1024 * 1024 = 16,777,216 UTF-8 bytes.
    /// </summary>
    private const int MaximumTextBytes = 16 * 1024 * 1024;

    /// <summary>
    /// Checks the encrypted runtime payload extension.
    /// </summary>
    public static bool IsProtectedPayload(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Compares the extension case-insensitively, so ".PKR" and ".pkr" are treated alike if
        // that is the configured extension; the content is not inspected here.
        return string.Equals(Path.GetExtension(path), ClientProtectionConstants.RuntimeFileExtension,
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads one encrypted localized client resource catalog.
    /// </summary>
    public static IReadOnlyList<ClientLocalizedResourceEntry> ReadLocalizedEntries(string path)
    {
        using var reader = OpenReader(path, PayloadKind.LocalizedCatalog);
        var count = ReadEntryCount(reader);
        var entries = new List<ClientLocalizedResourceEntry>(count);
        var ids = new HashSet<int>();
        for (var index = 0; index < count; index++)
        {
            var id = reader.ReadInt32();
            // Ids must be positive and unique; the HashSet tracks them because the list itself is
            // not keyed by id.
            if (id <= 0 || !ids.Add(id))
            {
                throw new InvalidDataException("Encrypted User CenterClient resources contain invalid or duplicate identities.");
            }

            // Arguments are evaluated left to right, so the five strings are read in the order the
            // writer emits them: source, English, Chinese, domain, kind.
            entries.Add(new ClientLocalizedResourceEntry(id, ReadString(reader), ReadString(reader),
                ReadString(reader), ReadString(reader), ReadString(reader)));
        }

        // Any bytes left after the last declared entry reject the file.
        EnsureFullyConsumed(reader);
        return entries;
    }

    /// <summary>
    /// Reads one encrypted single-language resource catalog.
    /// </summary>
    public static IReadOnlyDictionary<int, string> ReadInvariantEntries(string path)
    {
        using var reader = OpenReader(path, PayloadKind.InvariantCatalog);
        var count = ReadEntryCount(reader);
        var entries = new Dictionary<int, string>(count);
        for (var index = 0; index < count; index++)
        {
            var id = reader.ReadInt32();
            // When the id is not positive, short-circuiting throws before its text is read;
            // otherwise TryAdd doubles as the duplicate check.
            if (id <= 0 || !entries.TryAdd(id, ReadString(reader)))
            {
                throw new InvalidDataException("Encrypted User CenterClient resources contain invalid or duplicate identities.");
            }
        }

        EnsureFullyConsumed(reader);
        return entries;
    }

    internal static void WriteLocalizedEntries(string path, IReadOnlyList<ClientLocalizedResourceEntry> entries)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(entries);
        WritePayload(path, PayloadKind.LocalizedCatalog, writer =>
        {
            // The content is buffered in memory and the file is opened only after this callback
            // returns, so an invalid entry throws before any existing file is truncated.
            WriteEntryCount(writer, entries.Count);
            var ids = new HashSet<int>();
            // Sorting by id makes the output depend only on the set of entries, and with
            // DeriveNonce the same entries produce the same bytes.
            foreach (var entry in entries.OrderBy(entry => entry.ResourceId))
            {
                if (entry.ResourceId <= 0 || !ids.Add(entry.ResourceId))
                {
                    throw new InvalidDataException("User CenterClient 在地化資源 contains invalid or duplicate identities.");
                }

                writer.Write(entry.ResourceId);
                WriteString(writer, entry.SourceText);
                WriteString(writer, entry.EnglishText);
                WriteString(writer, entry.ChineseText);
                WriteString(writer, entry.Domain);
                WriteString(writer, entry.Kind);
            }
        });
    }

    internal static void WriteInvariantEntries(string path, IReadOnlyDictionary<int, string> entries)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(entries);
        WritePayload(path, PayloadKind.InvariantCatalog, writer =>
        {
            WriteEntryCount(writer, entries.Count);
            // Dictionary keys are already unique, so only positivity needs checking.
            foreach (var entry in entries.OrderBy(entry => entry.Key))
            {
                if (entry.Key <= 0)
                {
                    throw new InvalidDataException("User CenterClient 不變資源 contains an invalid identity.");
                }

                writer.Write(entry.Key);
                WriteString(writer, entry.Value);
            }
        });
    }

    private static BinaryReader OpenReader(string path, PayloadKind expectedKind)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException(SharedClientResourceResources.Text("NineCellResourceFileNotFound"), path);
        }

        var bytes = File.ReadAllBytes(path);
        // 4 magic + 2 header bytes + 4 length + 12 nonce + 16 tag = 38 bytes, the size of a frame
        // with no ciphertext.
        var minimumLength = MagicBytes.Length + 2 + sizeof(int) + IvLength + TagLength;
        if (bytes.Length < minimumLength)
        {
            throw new InvalidDataException("受保護的用戶端資源檔案已截斷。");
        }

        var offset = 0;
        if (!bytes.AsSpan(offset, MagicBytes.Length).SequenceEqual(MagicBytes))
        {
            throw new InvalidDataException("User CenterClient 資源檔案格式不正確。");
        }

        offset += MagicBytes.Length;
        var version = bytes[offset++];
        var actualKind = bytes[offset++];
        if (version != SchemaVersion || actualKind != (byte)expectedKind)
        {
            throw new InvalidDataException("受保護的用戶端資源檔案類型或版本不相容。");
        }

        var payloadLength = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(offset, sizeof(int)));
        offset += sizeof(int);
        // The declared length must account exactly for the rest of the file: total = 38 +
        // payloadLength, so a 100-byte payload needs a 138-byte file.
        if (payloadLength <= 0 || offset + IvLength + TagLength + payloadLength != bytes.Length)
        {
            throw new InvalidDataException("受保護的用戶端資源檔案長度不正確。");
        }

        var iv = bytes.AsSpan(offset, IvLength);
        offset += IvLength;
        var tag = bytes.AsSpan(offset, TagLength);
        offset += TagLength;
        var cipherText = bytes.AsSpan(offset, payloadLength);
        // GCM output has the same length as its input, so the plaintext buffer is sized to the
        // ciphertext length.
        var compressed = new byte[payloadLength];
        var key = ClientTrustSeed.CreateKey();
        try
        {
            using var aes = new AesGcm(key, TagLength);
            // A wrong tag, key or associated data surfaces as a CryptographicException and is
            // rethrown as InvalidDataException.
            aes.Decrypt(iv, cipherText, tag, compressed, AssociatedData(expectedKind));
        }
        catch (CryptographicException exception)
        {
            throw new InvalidDataException("受保護的用戶端資源檔案驗證失敗。", exception);
        }
        finally
        {
            // The key is cleared whether decryption succeeded or failed.
            CryptographicOperations.ZeroMemory(key);
        }

        using var compressedStream = new MemoryStream(compressed, false);
        using var gzip = new GZipStream(compressedStream, CompressionMode.Decompress);
        var content = new MemoryStream();
        // The whole decompressed content is held in memory before parsing, and the compressed
        // plaintext is cleared afterwards.
        gzip.CopyTo(content);
        CryptographicOperations.ZeroMemory(compressed);
        content.Position = 0;
        // The reader owns the content stream, so disposing the reader also releases the
        // decompressed bytes.
        return new BinaryReader(content, Encoding.UTF8, false);
    }

    private static void WritePayload(string path, PayloadKind kind, Action<BinaryWriter> writeContent)
    {
        using var content = new MemoryStream();
        // leaveOpen keeps content usable for ToArray after the writer is disposed and flushed.
        using (var writer = new BinaryWriter(content, Encoding.UTF8, true))
        {
            writeContent(writer);
        }

        var plaintext = content.ToArray();
        using var compressed = new MemoryStream();
        // GZipStream is disposed in its own block so its trailer is written before
        // compressed.ToArray runs.
        using (var gzip = new GZipStream(compressed, CompressionLevel.SmallestSize, true))
        {
            gzip.Write(plaintext, 0, plaintext.Length);
        }

        var compressedBytes = compressed.ToArray();
        CryptographicOperations.ZeroMemory(plaintext);
        var key = ClientTrustSeed.CreateKey();
        // The nonce depends on the key, the kind and the compressed bytes rather than on
        // randomness, so identical input yields an identical file.
        var iv = DeriveNonce(key, kind, compressedBytes);
        var cipherText = new byte[compressedBytes.Length];
        var tag = new byte[TagLength];
        try
        {
            using var aes = new AesGcm(key, TagLength);
            aes.Encrypt(iv, compressedBytes, cipherText, tag, AssociatedData(kind));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(compressedBytes);
        }

        // A path without a directory part is written relative to the current directory.
        var directory = Path.GetDirectoryName(path);
        if (!String.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // FileMode.Create truncates any existing file, and this happens only after encryption has
        // finished.
        using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        file.Write(MagicBytes, 0, MagicBytes.Length);
        file.WriteByte(SchemaVersion);
        file.WriteByte((byte)kind);
        var lengthBytes = new byte[sizeof(int)];
        // The length field holds the ciphertext length, which OpenReader checks against the file
        // size.
        BinaryPrimitives.WriteInt32LittleEndian(lengthBytes, cipherText.Length);
        file.Write(lengthBytes, 0, lengthBytes.Length);
        file.Write(iv, 0, iv.Length);
        file.Write(tag, 0, tag.Length);
        file.Write(cipherText, 0, cipherText.Length);
    }

    private static byte[] DeriveNonce(byte[] key, PayloadKind kind, byte[] compressedBytes)
    {
        using var hmac = new HMACSHA256(key);
        // The HMAC input is the kind byte followed by the compressed bytes, and the first 12 of
        // its 32 output bytes become the nonce.
        hmac.TransformBlock(new[] { (byte)kind }, 0, 1, null, 0);
        hmac.TransformFinalBlock(compressedBytes, 0, compressedBytes.Length);
        return hmac.Hash!.AsSpan(0, IvLength).ToArray();
    }

    private static byte[] AssociatedData(PayloadKind kind)
    {
        // Six bytes (magic, version, kind); reader and writer must build identical values or
        // decryption fails.
        return
        [
            .. MagicBytes,
            SchemaVersion,
            (byte)kind
        ];
    }

    private static int ReadEntryCount(BinaryReader reader)
    {
        var count = reader.ReadInt32();
        // Rejects negative counts and counts above 100,000.
        if (count is < 0 or > MaximumEntries)
        {
            throw new InvalidDataException("受保護的用戶端資源資料表的條目數量無效。");
        }

        return count;
    }

    private static void WriteEntryCount(BinaryWriter writer, int count)
    {
        if (count is < 0 or > MaximumEntries)
        {
            throw new InvalidDataException("User CenterClient 資源 catalog 項目 count is invalid.");
        }

        writer.Write(count);
    }

    private static string ReadString(BinaryReader reader)
    {
        // The prefix counts UTF-8 bytes, not characters, e.g. "中" is stored as 3 bytes.
        var length = reader.ReadInt32();
        if (length is < 0 or > MaximumTextBytes)
        {
            throw new InvalidDataException("受保護的用戶端資源文字具有無效的長度。");
        }

        // ReadBytes returns fewer bytes at end of stream, so a truncated string throws instead of
        // being accepted short.
        var bytes = reader.ReadBytes(length);
        if (bytes.Length != length)
        {
            throw new EndOfStreamException();
        }

        return Encoding.UTF8.GetString(bytes);
    }

    private static void WriteString(BinaryWriter writer, string value)
    {
        // A null value is stored as empty, so it reads back as "" rather than null.
        var bytes = Encoding.UTF8.GetBytes(value ?? String.Empty);
        if (bytes.Length > MaximumTextBytes)
        {
            throw new InvalidDataException("User CenterClient 資源文字 exceeds the maximum protected length.");
        }

        writer.Write(bytes.Length);
        writer.Write(bytes);
    }

    private static void EnsureFullyConsumed(BinaryReader reader)
    {
        // Compares the position with the length of the decompressed in-memory stream.
        if (reader.BaseStream.Position != reader.BaseStream.Length)
        {
            throw new InvalidDataException("受保護的用戶端資源檔案包含尾端的不可存取資訊。");
        }
    }
}
