/*
 * Protects secrets with Windows DPAPI bound to the current user and a fixed entropy value, and
 * stores the result as base64 after a prefix.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace DalraDex.Secrets;

/// <summary>The Windows Data Protection API for the current user; stored as <c>dpapi:</c> + base64.</summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiSecretProtector : ISecretProtector
{
    private const string Prefix = "dpapi:";
    /// <summary>
    /// Mixed into both Protect and Unprotect; changing it would make every stored secret
    /// unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("com.evlato.filer.secret-store");

    /// <inheritdoc/>
    public string Protect(string plaintext)
        => Prefix + Convert.ToBase64String(
            ProtectedData.Protect(Encoding.UTF8.GetBytes(plaintext), Entropy, DataProtectionScope.CurrentUser));

    /// <inheritdoc/>
    public string Unprotect(string stored)
    {
        if (!stored.StartsWith(Prefix, StringComparison.Ordinal))
            throw new CryptographicException("The stored secret is not in this protector's format.");
        // Data protected under another user account fails here with a CryptographicException.
        return Encoding.UTF8.GetString(ProtectedData.Unprotect(
            Convert.FromBase64String(stored[Prefix.Length..]), Entropy, DataProtectionScope.CurrentUser));
    }
}
