using System.Security.Cryptography;

namespace DalraDex.Secrets;

/// <summary>
/// The machine-wide, file-backed key permitted where no OS protector is at hand: 32
/// random bytes in a file only the user can read.
/// </summary>
public sealed class FileSecretKeyProvider(string path) : ISecretKeyProvider
{
    /// <summary>
    /// 32 bytes, an AES-256 key.
    /// </summary>
    private const int KeySize = 256 / 8;

    /// <inheritdoc/>
    public byte[]? TryGetKey()
    {
        if (!File.Exists(path))
            return null;
        var key = File.ReadAllBytes(path);
        // A file of any other length counts as no key, and GetOrCreateKey then overwrites it with
        // a new one.
        return key.Length == KeySize ? key : null;
    }

    /// <inheritdoc/>
    public byte[] GetOrCreateKey()
    {
        if (TryGetKey() is { } existing)
            return existing;

        // The key's folder is created first, so a fresh location works.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var key = RandomNumberGenerator.GetBytes(KeySize);
        var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
        // On Unix a created file is readable and writable by its owner only. On Windows no mode is
        // set here.
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using (var stream = new FileStream(path, options))
            stream.Write(key);
        return key;
    }
}
