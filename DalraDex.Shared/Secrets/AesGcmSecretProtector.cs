/*
 * Encrypts each secret with AES-GCM under a 256-bit-agnostic key from the key provider and a fresh
 * random nonce per call. Nonce, tag and ciphertext are stored together in a single base64 string
 * after a version prefix. For example, 3 bytes of plaintext give a 31-byte buffer and 44 base64
 * characters.
 */
using System.Security.Cryptography;
using System.Text;

namespace DalraDex.Secrets;

/// <summary>AES-GCM under a key from an <see cref="ISecretKeyProvider"/>; stored as <c>v1:</c> + base64(nonce|tag|ciphertext).</summary>
public sealed class AesGcmSecretProtector(ISecretKeyProvider keys) : ISecretProtector
{
    private const string Prefix = "v1:";
    private const int NonceSize = 12;
    private const int TagSize = 16;

    /// <inheritdoc/>
    public string Protect(string plaintext)
    {
        var plain = Encoding.UTF8.GetBytes(plaintext);
        var sealedBytes = new byte[NonceSize + TagSize + plain.Length];
        var nonce = sealedBytes.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        // Protecting creates the key on first use, whereas Unprotect only reads an existing one.
        using var aes = new AesGcm(keys.GetOrCreateKey(), TagSize);
        aes.Encrypt(nonce, plain, sealedBytes.AsSpan(NonceSize + TagSize), sealedBytes.AsSpan(NonceSize, TagSize));
        return Prefix + Convert.ToBase64String(sealedBytes);
    }

    /// <inheritdoc/>
    public string Unprotect(string stored)
    {
        if (!stored.StartsWith(Prefix, StringComparison.Ordinal))
            throw new CryptographicException("The stored secret is not in this protector's format.");
        var key = keys.TryGetKey() ?? throw new CryptographicException("The secret store's key is missing.");

        var sealedBytes = Convert.FromBase64String(stored[Prefix.Length..]);
        // Rejects input too short to hold a nonce and tag before any slicing.
        if (sealedBytes.Length < NonceSize + TagSize)
            throw new CryptographicException("The stored secret is truncated.");
        var plain = new byte[sealedBytes.Length - NonceSize - TagSize];
        using var aes = new AesGcm(key, TagSize);
        // If the key differs or any byte has changed, the tag check fails and Decrypt throws a
        // cryptographic exception instead of returning garbage.
        aes.Decrypt(sealedBytes.AsSpan(0, NonceSize), sealedBytes.AsSpan(NonceSize + TagSize),
            sealedBytes.AsSpan(NonceSize, TagSize), plain);
        return Encoding.UTF8.GetString(plain);
    }
}
