/*
 * Encrypts and decrypts secret strings with Windows DPAPI under the current-user scope and a fixed
 * entropy, carrying the ciphertext as Base64 text.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.Infrastructure.Auth;

[SupportedOSPlatform("windows")]
public sealed class DpapiSecretProtector : ISecretProtector
{
    /// <summary>
    /// Protect and Unprotect must use the same bytes, so a changed resource value makes earlier
    /// saved secrets fail to decrypt.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes(
        ClientInvariantResourceRuntime.Get(1543772635));

    public string Protect(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        var protectedBytes = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(value),
            Entropy,
            DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedBytes);
    }

    public string Unprotect(string protectedValue)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(protectedValue);
        // Malformed Base64 throws here before DPAPI is called.
        var protectedBytes = Convert.FromBase64String(protectedValue);
        var plainBytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(plainBytes);
    }
}
