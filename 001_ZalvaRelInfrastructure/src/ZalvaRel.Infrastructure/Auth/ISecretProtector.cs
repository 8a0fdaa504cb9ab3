/*
 * Protects and unprotects secret strings, with null allowed in and out.
 */
using System.Security.Cryptography;

namespace ZalvaRel.Infrastructure.Auth;

public interface ISecretProtector
{
    string? Protect(string? value);
    string? Unprotect(string? protectedValue);
}
