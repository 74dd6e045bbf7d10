namespace DalraDex.Secrets;

/// <summary>
/// Produces the machine-wide, file-backed key permitted when a weaker OS protector is deliberate.
/// Separate from the protector so a test can inject a fixture key without any fixture writing the user's
/// store file.
/// </summary>
public interface ISecretKeyProvider
{
    /// <summary>The resolved key, or null when none exists on disk.</summary>
    byte[]? TryGetKey();

    /// <summary>Returns the key, creating it on disk when absent.</summary>
    byte[] GetOrCreateKey();
}

/// <summary>
/// Reversible encryption for a stored secret (secret-at-rest protection).
/// </summary>
public interface ISecretProtector
{
    /// <summary>Wraps <paramref name="plaintext"/> for storage.</summary>
    string Protect(string plaintext);

    /// <summary>
    /// Recovers <paramref name="stored"/>. Throws when the string is not in this protector's family or
    /// the key is unusable — callers treat that the same as a row with no retrievable secret.
    /// </summary>
    string Unprotect(string stored);
}
