using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using DesktopHost.Files;

namespace DalraDex.Secrets;

/// <summary>
/// The operator's secret store: one file of sections of named secrets, each value protected at rest
/// and optionally bound to the origin it was saved for (SECRET-PROVENANCE.md).
/// The file is read on every call and rewritten whole, so the host and agent processes share it.
/// </summary>
/// <remarks>
/// The protector is the OS's where it has one (DPAPI on Windows, a Keychain-held key on macOS),
/// else a key file beside the store that only the user can read.
/// </remarks>
public sealed class FilerSecretStore
{
    /// <summary>The key file the file-backed protector uses, beside the store.</summary>
    public const string KeyFileName = "secrets.key";

    /// <summary>
    /// Static and keyed by full path, so every store instance on the same file in this process
    /// shares one lock. Paths compare case-insensitively here. The lock orders updates within one
    /// process only.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> Gates = new(StringComparer.OrdinalIgnoreCase);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _path;
    private readonly Lazy<ISecretProtector> _protector;

    public FilerSecretStore(string path, ISecretProtector? protector = null)
    {
        _path = Path.GetFullPath(path);
        // Lazy, so the default protector (which may create a key file or reach the Keychain) is
        // built only on the first Protect or Unprotect. It is given the already-resolved full
        // path.
        _protector = new Lazy<ISecretProtector>(() => protector ?? DefaultProtector(_path));
    }

    private sealed class Entry
    {
        public string Value { get; set; } = string.Empty;
        public string? Origin { get; set; }
    }

    /// <summary>Whether a secret is stored under <paramref name="section"/>/<paramref name="key"/>.</summary>
    public bool HasSecret(string section, string key) => Find(Read(), section, key) is not null;

    /// <summary>The secret, whatever origin it is bound to; <c>null</c> when absent or unreadable.</summary>
    public string? GetSecret(string section, string key)
        => Find(Read(), section, key) is { } entry ? Open(entry) : null;

    /// <summary>The secret only when it is bound to exactly <paramref name="origin"/>; else <c>null</c>.</summary>
    public string? GetSecretFor(string section, string key, string? origin)
        => origin is not null && Find(Read(), section, key) is { } entry
           && string.Equals(entry.Origin, origin, StringComparison.Ordinal)
            ? Open(entry)
            : null;

    /// <summary>The origin the secret is bound to; <c>null</c> when absent or unbound.</summary>
    public string? GetBinding(string section, string key) => Find(Read(), section, key)?.Origin;

    /// <summary>The names stored under <paramref name="section"/>.</summary>
    public IReadOnlyList<string> Keys(string section)
        => Read().TryGetValue(section, out var entries) ? [.. entries.Keys] : [];

    /// <summary>Stores <paramref name="value"/>, bound to <paramref name="origin"/> when given.</summary>
    public void SetSecret(string section, string key, string value, string? origin = null)
    {
        // Encrypted before taking the gate, so protection work never holds the lock.
        var protectedValue = _protector.Value.Protect(value);
        Update(file =>
        {
            if (!file.TryGetValue(section, out var entries))
                file[section] = entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
            // Replaces any existing entry together with its binding; a null origin leaves the
            // secret unbound.
            entries[key] = new Entry { Value = protectedValue, Origin = origin };
        });
    }

    /// <summary>Removes the secret; nothing happens when it is absent.</summary>
    public void RemoveSecret(string section, string key)
        => Update(file =>
        {
            // The section is dropped once its last key goes, so an empty section never stays in
            // the file.
            if (file.TryGetValue(section, out var entries) && entries.Remove(key) && entries.Count == 0)
                file.Remove(section);
        });

    private string? Open(Entry entry)
    {
        try
        {
            return _protector.Value.Unprotect(entry.Value);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return null;
        }
    }

    private static Entry? Find(Dictionary<string, Dictionary<string, Entry>> file, string section, string key)
        => file.TryGetValue(section, out var entries) && entries.TryGetValue(key, out var entry) ? entry : null;

    private Dictionary<string, Dictionary<string, Entry>> Read()
    {
        var text = AtomicFile.ReadAllTextSharedIfExists(_path);
        // A missing, empty or whitespace-only file, or a JSON null, reads as an empty store.
        // Malformed JSON throws.
        return string.IsNullOrWhiteSpace(text)
            ? new(StringComparer.Ordinal)
            : JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, Entry>>>(text, Json) ?? new(StringComparer.Ordinal);
    }

    private void Update(Action<Dictionary<string, Dictionary<string, Entry>>> change)
    {
        // Re-read under the lock so the change applies to the latest file content. Reading outside
        // it would let two concurrent updates overwrite each other.
        lock (Gates.GetOrAdd(_path, _ => new object()))
        {
            var file = Read();
            change(file);
            // Creates the folder on the first write; later writes leave it unchanged.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            AtomicFile.WriteAllText(_path, JsonSerializer.Serialize(file, Json));
        }
    }

    private static ISecretProtector DefaultProtector(string path)
    {
        if (OperatingSystem.IsWindows())
            return new DpapiSecretProtector();
        if (OperatingSystem.IsMacOS())
            return new AesGcmSecretProtector(new MacKeychainSecretKeyProvider());
        // Fallback for other systems: the key file sits in the same folder as the store file.
        return new AesGcmSecretProtector(new FileSecretKeyProvider(Path.Combine(Path.GetDirectoryName(path)!, KeyFileName)));
    }
}
