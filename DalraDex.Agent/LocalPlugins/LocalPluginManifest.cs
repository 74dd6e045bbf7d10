/*
 * Reads a plugin's manifest from JSON and checks it. Parse deserializes it, turning malformed JSON
 * or a literal null into FormatException. Validate then reports the first problem in order: blank
 * name, blank entry, then unsupported runtime. Properties missing from the JSON keep their empty
 * defaults, so "{}" parses but fails Validate on the name.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalraDex.Agent.LocalPlugins;

/// <summary>
/// Deserialized <c>local-plugin.json</c> manifest for a local plugin. Pure data
/// + validation.
/// </summary>
public sealed class LocalPluginManifest
{
    /// <summary>
    /// Case-insensitive matching lets keys such as "Name" or "RUNTIME" bind as well.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>Runtimes the process plugin engine can launch.</summary>
    public static readonly IReadOnlySet<string> SupportedRuntimes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "python",
        "node",
        "powershell",
    };

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("description")]
    public string Description { get; set; } = "";

    [JsonPropertyName("runtime")]
    public string Runtime { get; set; } = "";

    [JsonPropertyName("entry")]
    public string Entry { get; set; } = "";

    /// <summary>
    /// Stays an instance with empty lists when the JSON has no "dependencies" key.
    /// </summary>
    [JsonPropertyName("dependencies")]
    public LocalPluginDependencies Dependencies { get; set; } = new();

    /// <summary>Parses manifest JSON, throwing <see cref="FormatException"/> on malformed JSON.</summary>
    public static LocalPluginManifest Parse(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        try
        {
            // The JSON text "null" deserializes to null, which becomes a FormatException here.
            return JsonSerializer.Deserialize<LocalPluginManifest>(json, SerializerOptions)
                ?? throw new FormatException("Manifest JSON deserialized to null.");
        }
        catch (JsonException ex)
        {
            throw new FormatException($"Invalid local-plugin.json: {ex.Message}", ex);
        }
    }

    /// <summary>Manifest integrity check; returns a human-readable problem, or null when valid.</summary>
    public string? Validate()
    {
        if (string.IsNullOrWhiteSpace(Name))
        {
            return "Manifest 'name' must not be blank.";
        }
        if (string.IsNullOrWhiteSpace(Entry))
        {
            return "Manifest 'entry' must not be blank.";
        }
        // The set compares ignoring case, so "Python" passes; a blank runtime fails here.
        if (!SupportedRuntimes.Contains(Runtime))
        {
            return $"Unsupported runtime '{Runtime}'. Supported: {string.Join(", ", SupportedRuntimes)}.";
        }
        return null;
    }
}

/// <summary>
/// Declared dependency name lists; each stays empty when its key is absent.
/// </summary>
public sealed class LocalPluginDependencies
{
    [JsonPropertyName("runtime")]
    public List<string> Runtime { get; set; } = new();

    [JsonPropertyName("binaries")]
    public List<string> Binaries { get; set; } = new();

    [JsonPropertyName("packages")]
    public List<string> Packages { get; set; } = new();
}
