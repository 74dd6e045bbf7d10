using System.Text.Json;
using DalraDex.Secrets;

namespace DalraDex.Rag.Services;

/// <summary>
/// Projects the window's <c>ui-config.json</c> onto the <c>FilerRag:Chat</c> configuration shape
/// (<c>Provider</c> local|remote, <c>ProviderName</c>, <c>Model</c>, <c>Endpoint</c>, <c>ApiKey</c>,
/// <c>Headers:*</c>). The document names its provider profiles in <c>providers</c> (each
/// <c>{provider, name, model, endpoint}</c>), the selected one in <c>provider</c>, the assistant's
/// choice in <c>chatOverride</c> (<c>{providerName, model}</c>) and per-role choices in <c>roles</c>
/// (<c>{"planner": {providerName, model}, ...}</c>). Keys and headers are never in the file: they are
/// read from the secret store (<c>chat</c> / <c>chat-headers</c> sections), bound to the profile's origin.
/// </summary>
public static class UiConfigMapper
{
    private const string Prefix = "FilerRag:Chat:";

    /// <summary>The assistant's route.</summary>
    /// <exception cref="JsonException">The document is not valid JSON.</exception>
    /// <exception cref="InvalidDataException">A stored provider's custom headers could not be read.</exception>
    public static Dictionary<string, string> Map(string json, SecretLookup getSecret)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var profiles = Profiles(root);
        var choice = root.TryGetProperty("chatOverride", out var chatOverride) ? chatOverride : (JsonElement?)null;
        return MapChoice(choice, profiles, root, getSecret);
    }

    /// <summary>The routes of the roles the document chooses a provider for.</summary>
    public static Dictionary<ModelRole, Dictionary<string, string>> MapRoles(string json, SecretLookup getSecret)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var result = new Dictionary<ModelRole, Dictionary<string, string>>();
        if (!root.TryGetProperty("roles", out var roles) || roles.ValueKind != JsonValueKind.Object)
            return result;

        var profiles = Profiles(root);
        foreach (var role in roles.EnumerateObject())
        {
            if (Enum.TryParse<ModelRole>(role.Name, ignoreCase: true, out var parsed)
                && role.Value.ValueKind == JsonValueKind.Object
                && !string.IsNullOrEmpty(Read(role.Value, "providerName")))
            {
                result[parsed] = MapChoice(role.Value, profiles, root, getSecret);
            }
        }
        return result;
    }

    /// <summary>
    /// Whether a provider kind speaks its own vendor wire rather than the OpenAI-compatible one
    /// (Anthropic, Google). Null (a route from configuration) and the local-server kinds do not.
    /// </summary>
    public static bool IsNativeVendorKind(string? kind) => kind?.Trim().ToLowerInvariant() switch
    {
        "anthropic" or "claude" or "google" or "google-ai" or "googleai" or "gemini" => true,
        _ => false,
    };

    private static Dictionary<string, string> MapChoice(
        JsonElement? choice, List<JsonElement> profiles, JsonElement root, SecretLookup getSecret)
    {
        JsonElement? profile = null;
        string? model = null;
        if (choice is { ValueKind: JsonValueKind.Object } c && Read(c, "providerName") is { Length: > 0 } name)
        {
            model = Read(c, "model");
            if (name == "local")
                return Local(model);
            profile = profiles.Cast<JsonElement?>().FirstOrDefault(p => Read(p!.Value, "name") == name);
        }
        if (profile is null && root.TryGetProperty("provider", out var selected) && selected.ValueKind == JsonValueKind.Object)
            profile = selected;
        if (profile is not { } p || IsLocal(p))
            return Local(model ?? (profile is { } lp ? Read(lp, "model") : null));

        var providerName = Read(p, "name") ?? Read(p, "provider") ?? "";
        var endpoint = Read(p, "endpoint");
        var origin = SecretOrigin.Of(endpoint, providerName);
        var map = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [Prefix + "Provider"] = "remote",
            [Prefix + "ProviderName"] = providerName,
        };
        if ((model ?? Read(p, "model")) is { Length: > 0 } m)
            map[Prefix + "Model"] = m;
        if (!string.IsNullOrEmpty(endpoint))
            map[Prefix + "Endpoint"] = endpoint;
        if (getSecret("chat", providerName, origin) is { Length: > 0 } key)
            map[Prefix + "ApiKey"] = key;
        foreach (var (header, value) in Headers(getSecret("chat-headers", providerName, origin)))
            map[Prefix + "Headers:" + header] = value;
        return map;
    }

    private static Dictionary<string, string> Local(string? model)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal) { [Prefix + "Provider"] = "local" };
        if (!string.IsNullOrEmpty(model))
            map[Prefix + "Model"] = model;
        return map;
    }

    private static Dictionary<string, string> Headers(string? blob)
    {
        if (string.IsNullOrWhiteSpace(blob))
            return [];
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, string>>(blob) ?? [];
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("The stored custom headers are not a JSON object of strings.", ex);
        }
    }

    private static List<JsonElement> Profiles(JsonElement root)
        => root.TryGetProperty("providers", out var providers) && providers.ValueKind == JsonValueKind.Array
            ? providers.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Object).ToList()
            : [];

    private static bool IsLocal(JsonElement profile)
        => Read(profile, "provider") == "local" || Read(profile, "name") == "local";

    private static string? Read(JsonElement obj, string property)
        => obj.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
