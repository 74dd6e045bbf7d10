/*
 * Stores plugin settings: plain JSON values in plugins/runtime-settings.json under a "values"
 * object, cached in memory after the first load, and secrets through FilerSecretStore under the
 * "plugin" scope. Keys have the form "prefix.name", so per-plugin queries and deletion match on
 * the prefix plus a dot. If the values file is missing or holds no "values" object, the first load
 * seeds the cache from the pluginSettings object in ui-config.json; secrets get a one-time import
 * recorded by a marker file. Public reads and writes run under one lock and hand out deep clones,
 * so callers cannot change the cache.
 */
using DesktopHost.Files;
using DalraDex.Secrets;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DalraDex.Mcp.Plugins.Runtime;

public sealed partial class PluginSettingsStore
{
    /// <summary>
    /// Web defaults give camelCase names; used for both the values file and the migration marker.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _valuesPath;
    private readonly string _uiConfigPath;
    private readonly FilerSecretStore _secrets;
    private readonly ILogger _logger;
    /// <summary>
    /// Null until the first successful LoadForWrite; from then on this is the live cache and the
    /// file is not reread.
    /// </summary>
    private Dictionary<string, JsonNode?>? _values;
    private readonly object _lock = new();

    public PluginSettingsStore(string filerHome, FilerSecretStore secrets, ILogger logger)
    {
        _valuesPath = Path.Combine(filerHome, "plugins", "runtime-settings.json");
        _uiConfigPath = Path.Combine(filerHome, "ui-config.json");
        // With no store supplied, a store over secrets.dat in the home folder is used.
        _secrets = secrets ?? new FilerSecretStore(Path.Combine(filerHome, "secrets.dat"));
        _logger = logger;
    }

    public (JsonObject Values, JsonObject Secrets) Snapshot()
    {
        lock (_lock)
        {
            var values = new JsonObject();
            // Load turns read errors into an empty dictionary, so Snapshot returns empty values
            // instead of throwing.
            foreach (var (key, node) in Load()) values[key] = node?.DeepClone();
            var secrets = new JsonObject();
            // Secrets that come back null, including on platforms without secret support, are left
            // out.
            foreach (var key in SafeSecretKeys()) { var value = SafeGetSecret(key); if (value is not null) secrets[key] = value; }
            return (values, secrets);
        }
    }

    public string MigrationMarkerPath => Path.Combine(Path.GetDirectoryName(_valuesPath)!, "secrets-migrated.json");
    public bool SecretsMigrated => File.Exists(MigrationMarkerPath);

    public int ImportSecretsOnce(IReadOnlyDictionary<string, string> secrets)
    {
        lock (_lock)
        {
            // -1 distinguishes "already migrated" from a migration that imported 0 keys.
            if (SecretsMigrated) return -1;
            var protectedKeys = new HashSet<string>(SafeSecretKeys(), StringComparer.Ordinal);
            var imported = 0;
            foreach (var (key, value) in secrets)
            {
                // Existing keys are never overwritten; they count as skipped along with blank
                // keys. Example: 5 incoming, 2 already held, 1 blank gives imported 2, skipped 3.
                if (string.IsNullOrWhiteSpace(key) || protectedKeys.Contains(key)) continue;
                _secrets.SetSecret("plugin", key, value);
                imported++;
            }
            // The marker is written even when nothing was imported, so every later call returns
            // -1.
            Directory.CreateDirectory(Path.GetDirectoryName(MigrationMarkerPath)!);
            File.WriteAllText(MigrationMarkerPath, JsonSerializer.Serialize(new { importedAt = DateTimeOffset.UtcNow, imported, skipped = secrets.Count - imported }, Json));
            LogSecretsImported(_logger, imported, secrets.Count - imported);
            return imported;
        }
    }

    public JsonNode? Get(string key) { lock (_lock) return Load().TryGetValue(key, out var value) ? value?.DeepClone() : null; }

    public JsonObject GetAllForPlugin(string prefix)
    {
        lock (_lock)
        {
            var result = new JsonObject();
            foreach (var (key, value) in Load())
                if (prefix.Length == 0 || key.StartsWith(prefix + ".", StringComparison.Ordinal)) result[key] = value?.DeepClone();
            return result;
        }
    }

    public IReadOnlyList<string> SecretKeysForPlugin(string prefix)
    {
        // Ordinal sorting gives callers a stable order.
        lock (_lock) return [.. SafeSecretKeys().Where(k => prefix.Length == 0 || k.StartsWith(prefix + ".", StringComparison.Ordinal)).Order(StringComparer.Ordinal)];
    }

    public int DeleteForPlugin(string prefix)
    {
        lock (_lock)
        {
            // Unlike Load, this lets read errors propagate, so a failed read cannot be followed by
            // saving an empty dictionary over the file.
            var values = LoadForWrite();
            var removed = 0;
            // Keys are copied with ToList because removing from a dictionary while enumerating it
            // throws. Here an empty prefix matches only keys starting with ".", unlike the read
            // methods.
            foreach (var key in values.Keys.Where(k => k.StartsWith(prefix + ".", StringComparison.Ordinal)).ToList()) { values.Remove(key); removed++; }
            // The returned count includes both removed values and removed secrets.
            if (removed > 0) Save(values);
            foreach (var key in SafeSecretKeys().Where(k => k.StartsWith(prefix + ".", StringComparison.Ordinal))) { _secrets.RemoveSecret("plugin", key); removed++; }
            return removed;
        }
    }

    /// <summary>
    /// The value is cloned so later changes by the caller don't reach the cache; the whole file is
    /// rewritten on each Set.
    /// </summary>
    public void Set(string key, JsonNode? value) { lock (_lock) { var values = LoadForWrite(); values[key] = value?.DeepClone(); Save(values); } }
    public void SetSecret(string key, string value) { lock (_lock) _secrets.SetSecret("plugin", key, value); }

    /// <summary>
    /// Read paths use this: on IO or access errors nothing is cached, so the next call tries the
    /// file again.
    /// </summary>
    private Dictionary<string, JsonNode?> Load() { try { return LoadForWrite(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return new Dictionary<string, JsonNode?>(StringComparer.Ordinal); } }

    private Dictionary<string, JsonNode?> LoadForWrite()
    {
        if (_values is not null) return _values;
        var values = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);
        var text = ReadOrLog(_valuesPath);
        var loaded = false;
        if (text is not null)
        {
            try
            {
                // Anything other than an object holding a "values" object leaves loaded false and
                // triggers the ui-config import.
                if (JsonNode.Parse(text) is JsonObject root && root["values"] is JsonObject stored)
                {
                    foreach (var (key, node) in stored) values[key] = node?.DeepClone();
                    loaded = true;
                }
            }
            catch (JsonException ex) { LogReadFailed(_logger, ex, _valuesPath); }
        }
        // Imported values are cached but only written to runtime-settings.json by the next Save.
        if (!loaded)
        {
            var imported = ImportUiPluginSettings();
            foreach (var (key, node) in imported) values.TryAdd(key, node);
            if (imported.Count > 0) LogImported(_logger, imported.Count);
        }
        _values = values;
        return values;
    }

    private Dictionary<string, JsonNode?> ImportUiPluginSettings()
    {
        var values = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);
        // A null read means the file is absent, giving an empty result.
        if (ReadOrLog(_uiConfigPath) is not { } text) return values;
        try
        {
            if (JsonNode.Parse(text) is JsonObject root && root["pluginSettings"] is JsonObject settings)
                foreach (var (key, node) in settings) values[key] = node?.DeepClone();
        }
        catch (JsonException ex) { LogReadFailed(_logger, ex, _uiConfigPath); }
        return values;
    }

    private string? ReadOrLog(string path)
    {
        // Failures are logged and rethrown so each caller chooses between fallback (Load) and
        // failing (LoadForWrite).
        try { return AtomicFile.ReadAllTextSharedIfExists(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { LogReadFailed(_logger, ex, path); throw; }
    }

    private void Save(Dictionary<string, JsonNode?> values)
    {
        var stored = new JsonObject();
        foreach (var (key, value) in values) stored[key] = value?.DeepClone();
        var file = new JsonObject { ["values"] = stored };
        Directory.CreateDirectory(Path.GetDirectoryName(_valuesPath)!);
        AtomicFile.WriteAllText(_valuesPath, file.ToJsonString(Json));
    }

    private IReadOnlyList<string> SafeSecretKeys()
    {
        // Read failures yield no keys, so callers act as if no plugin secrets exist.
        try { return _secrets.Keys("plugin"); }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { LogReadFailed(_logger, ex, "secrets.dat"); return Array.Empty<string>(); }
    }

    private string? SafeGetSecret(string key)
    {
        // Only PlatformNotSupportedException is absorbed; other exceptions from the store reach
        // the caller.
        try { return _secrets.GetSecret("plugin", key); }
        catch (PlatformNotSupportedException ex) { LogSecretsUnsupported(_logger, ex); return null; }
    }

    /// <summary>
    /// The logging source generator supplies the bodies of these partial methods.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "[plugin-settings] could not read {Path}")] private static partial void LogReadFailed(ILogger logger, Exception ex, string path);
    [LoggerMessage(Level = LogLevel.Information, Message = "[plugin-settings] imported {Count} plain plugin setting(s) from ui-config.json")] private static partial void LogImported(ILogger logger, int count);
    [LoggerMessage(Level = LogLevel.Information, Message = "[plugin-settings] secrets migrated from the UI once: {Imported} imported, {Skipped} already held")]
    private static partial void LogSecretsImported(ILogger logger, int imported, int skipped);
    [LoggerMessage(Level = LogLevel.Warning, Message = "[plugin-settings] plugin secrets are unavailable on this platform")] private static partial void LogSecretsUnsupported(ILogger logger, Exception ex);
}
