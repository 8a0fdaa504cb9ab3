// Stand-in for Windows DPAPI (ProtectedData) on systems that have none: data is sealed with AES-GCM under a random
// per-user key kept in the user's application-data folder (readable by that user only); the entropy is bound as
// associated data, so the wrong entropy or another user's key fails to unprotect, as with DPAPI.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine
}

public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var output = new byte[NonceSize + TagSize + userData.Length];
        using var aes = new AesGcm(LoadOrCreateUserKey(), TagSize);
        aes.Encrypt(nonce, userData, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize), optionalEntropy);
        nonce.CopyTo(output, 0);
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < NonceSize + TagSize)
        {
            throw new CryptographicException("The data is not protected data.");
        }

        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(LoadOrCreateUserKey(), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize), encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    private static byte[] LoadOrCreateUserKey()
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "dpapi-standin");
        var keyPath = Path.Combine(directory, "user.key");
        if (File.Exists(keyPath))
        {
            return File.ReadAllBytes(keyPath);
        }

        Directory.CreateDirectory(directory);
        var key = RandomNumberGenerator.GetBytes(32);
        using (var stream = new FileStream(keyPath, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
        {
            stream.Write(key);
        }

        return key;
    }
}
