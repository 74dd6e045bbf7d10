using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using DalraDex.Mcp.Sessions;
using DalraDex.Rag;
using DalraDex.Rag.Extensions;
using DalraDex.Secrets;
using DalraDex.Wire;

namespace DalraDex.Mcp.Endpoints;

/// <summary>
/// Endpoints that talk to an AI provider endpoint: <c>POST /api/models</c> lists
/// the models it serves, and <c>POST /api/providers/test-connection</c> checks
/// that the endpoint is reachable (and whether a given model is served).
///
/// <c>/api/models</c> is an <b>outbound</b> HTTP client (.NET calling the
/// provider). <c>test-connection</c> hands a <c>probe</c> request to the probe
/// service and reports what comes back.
/// </summary>
public static class ModelsEndpoints
{
    /// <summary>
    /// One client is shared by every /api/models call, so its 10-second timeout covers the whole
    /// request. A provider that answers more slowly surfaces as an exception, which the outer catch
    /// reports as the error text.
    /// </summary>
    private static readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>User-facing message when the section's saved key was made for a different address.</summary>
    internal const string KeyForAnotherAddress =
        "The saved API key is for a different address. Enter the API key for this address to use it.";

    /// <summary>Stable code for <see cref="KeyForAnotherAddress"/> - the UI keys the "update it" affordance off this.</summary>
    internal const string KeyForAnotherAddressCode = "key_for_other_address";

    /// <summary>Delegate type matching <see cref="ISecretStore.GetSecretFor"/>, so the resolvers can be called with a plain store method group.</summary>
    internal delegate string SecretFor(string section, string key, string origin);

    /// <summary>
    /// Resolves the API key to use for an outbound probe. A supplied key (a fresh
    /// entry in the editor) always wins. Otherwise - for an editor that has
    /// been persisted under a stable name - the key saved for that
    /// persistent editor is used, so re-testing a provider that already has a
    /// stored key works without retyping it.
    /// </summary>
    internal static string ResolveApiKey(string? apiKey, string? providerName, string? secretSection, string? endpoint, SecretFor getSecretFor)
    {
        // A whitespace-only key counts as not supplied, so the stored key is looked up instead.
        if (!string.IsNullOrWhiteSpace(apiKey))
            return apiKey!;

        var slot = StoredSlot(providerName, secretSection, keySection: true);
        // With no derivable slot, this returns the caller's blank or null key unchanged, and no
        // Authorization header is sent. getSecretFor can also yield null when the saved key
        // belongs to another address.
        return slot is { } s ? getSecretFor(s.Section, s.Key, SecretOrigin.Of(endpoint, s.Address)) : apiKey!;
    }

    /// <summary>
    /// True when no key was supplied and a key is saved for the slot, but none
    /// is stored for this endpoint's address. A key saved for one provider's
    /// address must not be presented to another.
    /// </summary>
    internal static bool StoredKeyIsForAnotherAddress(string? apiKey, string? providerName, string? secretSection, string? endpoint, Func<string, string, bool> hasSecret, SecretFor getSecretFor)
    {
        // A key typed by the user is never treated as a mismatch.
        if (!string.IsNullOrWhiteSpace(apiKey))
            return false;
        var slot = StoredSlot(providerName, secretSection, keySection: true);
        // hasSecret is checked first so that an empty slot reads as "nothing saved" rather than
        // "saved for another address".
        return slot is { } s && hasSecret(s.Section, s.Key) && getSecretFor(s.Section, s.Key, SecretOrigin.Of(endpoint, s.Address)) is null;
    }

    /// <summary>
    /// A provider name wins over a secret section. A provider slot is ("chat" or "chat-headers",
    /// name, name). A step slot is (mapped section, "_active", raw section). The result is null
    /// when neither applies.
    /// </summary>
    private static (string Section, string Key, string Address)? StoredSlot(string? providerName, string? secretSection, bool keySection)
    {
        if (!string.IsNullOrWhiteSpace(providerName))
            return (keySection ? "chat" : "chat-headers", providerName!, providerName!);
        var stepSection = keySection ? MapSecretSection(secretSection) : MapHeadersSecretSection(secretSection);
        return stepSection is null ? null : (stepSection, "_active", secretSection!);
    }

    /// <summary>
    /// Resolves the request headers to use for an outbound probe. Caller-supplied
    /// headers (editing fresh config in the UI) always win. Otherwise resolves
    /// from the secret store from a provider's saved header slot - so
    /// re-testing a provider that has stored headers works without re-entering
    /// them.
    /// </summary>
    internal static IReadOnlyDictionary<string, string>? ResolveHeaders(IReadOnlyDictionary<string, string>? headers, string? providerName, string? secretSection, string? endpoint, SecretFor getSecretFor)
    {
        // An empty dictionary counts as absent, so stored headers are used instead. Stored headers
        // replace supplied ones; the two are never merged.
        if (headers is { Count: > 0 })
            return headers;
        var slot = StoredSlot(providerName, secretSection, keySection: false);
        return slot is { } s ? GetStoredHeaders(getSecretFor(s.Section, s.Key, SecretOrigin.Of(endpoint, s.Address))) : headers;
    }

    /// <summary>Maps a <c>SecretSection</c> ("embedding"/"reranker") to the key-section name, or <c>null</c> when unset/unknown.</summary>
    internal static string? MapSecretSection(string? secretSection) => secretSection switch
    {
        "embedding" => "embedding",
        "reranker" => "reranker",
        _ => null,
    };

    /// <summary>Maps a <c>SecretSection</c> ("embedding"/"reranker") to the header-section name, or <c>null</c> when unset/unknown.</summary>
    internal static string? MapHeadersSecretSection(string? secretSection) => secretSection switch
    {
        "embedding" => "embedding-headers",
        "reranker" => "reranker-headers",
        _ => null,
    };

    /// <summary>Parses a JSON object of string-to-string header values from a secret store row, or <c>null</c> for null/empty/malformed input.</summary>
    private static Dictionary<string, string>? GetStoredHeaders(string? json)
    {
        // An empty JSON object also gives null, so callers see a single "no headers" value.
        if (string.IsNullOrEmpty(json)) return null;
        try
        {
            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            return dict is { Count: > 0 } ? dict : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// True when <paramref name="model"/> is one the endpoint serves. The probe's
    /// <c>model_ids</c> can be a one-level <c>provider/model-id</c>; a model
    /// referenced by its bare id (the form <c>POST /api/models</c> lists) should
    /// still match.
    /// </summary>
    internal static bool IsModelAvailable(IReadOnlyList<string> servedIds, string model)
    {
        if (string.IsNullOrWhiteSpace(model)) return false;
        // Only the last path segment is compared, case-insensitively. For example, "openai/gpt-4o"
        // and a served "acme/GPT-4o" both reduce to "gpt-4o" and match.
        var bare = model.Contains('/') ? model[(model.LastIndexOf('/') + 1)..] : model;
        foreach (var id in servedIds)
        {
            if (string.Equals(id, model, StringComparison.OrdinalIgnoreCase)) return true;
            var servedBare = id.Contains('/') ? id[(id.LastIndexOf('/') + 1)..] : id;
            if (string.Equals(servedBare, bare, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Maps a probe result into the editor's <c>test_connection</c> reply. A failed
    /// probe is <b>not</b> an HTTP error: the endpoint is mid-configuration, so the
    /// reply stays 200 and names what went wrong.
    /// </summary>
    internal static TestConnectionResult ToTestConnectionResult(ProbeReply reply, string? model)
    {
        if (reply.Ok)
        {
            // null means no model was named, which is distinct from false, meaning the named model
            // is not served.
            bool? available = string.IsNullOrWhiteSpace(model) ? null : IsModelAvailable(reply.ModelIds, model!);
            return new TestConnectionResult(reachable: true, modelCount: reply.ModelIds.Count, models: reply.ModelIds, modelAvailable: available, errorType: null, errorMessage: null);
        }

        // With no error class, "error" falls to DescribeFailure's default arm, so reply.Message or
        // the generic text is shown. An "http_error" without a status code lands there too.
        var errorType = reply.ErrorClass ?? "error";
        return new TestConnectionResult(reachable: false, modelCount: 0, models: [], modelAvailable: null, errorType: errorType, errorMessage: DescribeFailure(errorType, reply));
    }

    /// <summary>Short, user-facing description of a probe failure, keyed on its error class.</summary>
    internal static string DescribeFailure(string errorType, ProbeReply reply) => errorType switch
    {
        "unauthorized" => "Authentication failed — check the API key.",
        "http_error" when reply.StatusCode == 400 => "The provider refused the request (HTTP 400) — this usually means the API key is wrong.",
        "http_error" when reply.StatusCode == 404 => "The server responded with HTTP 404 — check the endpoint address.",
        "http_error" when reply.StatusCode is { } s => $"The server responded with HTTP {s}.",
        "timeout" => "Connection timed out — the endpoint did not respond in time.",
        "refused" => "Connection refused — nothing is listening at that address and port.",
        "dns" => "Host not found — check the endpoint hostname.",
        "unreachable" => "Network unreachable — the endpoint address cannot be reached.",
        "network" => "Could not connect to the endpoint — check the URL and that the server is running.",
        "invalid" => reply.Message ?? "The endpoint URL is not valid.",
        _ => reply.Message ?? "Could not reach the endpoint.",
    };

    /// <summary>
    /// The answer to <c>test-connection</c>: whether the endpoint was
    /// reached, what it serves, and - when not - a description of why not.
    /// </summary>
    internal sealed record TestConnectionResult(
        bool reachable,
        int modelCount,
        IReadOnlyList<string> models,
        bool? modelAvailable,
        string? errorType,
        string? errorMessage);

    public static void MapModelsEndpoints(this WebApplication app)
    {
        app.MapPost("/api/models", HandleListModels);
        app.MapPost("/api/providers/test-connection", HandleTestConnection);
    }

    private static async Task<IResult> HandleListModels(ProviderProbeBody body)
    {
        var endpoint = body.Endpoint;
        var apiKey = body.ApiKey;
        var providerName = body.ProviderName;
        var secretSection = body.SecretSection;
        // An empty header map is normalised to null, so ResolveHeaders falls back to the stored
        // slot.
        IReadOnlyDictionary<string, string>? headers = body.Headers is { Count: > 0 } ? body.Headers : null;

        // 400 if endpoint is missing - fails fast before touching the keystore or network.
        if (string.IsNullOrWhiteSpace(endpoint))
            return Results.BadRequest(new { models = Array.Empty<object>(), error = "endpoint is required" });

        var keyStore = new FilerSecretStore(FilerPaths.In("secrets.dat"), null);
        // This is checked before resolving so the UI gets the stable key_for_other_address code
        // instead of an unauthenticated request that fails.
        if (StoredKeyIsForAnotherAddress(apiKey, providerName, secretSection, endpoint, keyStore.HasSecret, keyStore.GetSecretFor))
            return Results.Ok(new { models = Array.Empty<object>(), error = KeyForAnotherAddress, error_type = KeyForAnotherAddressCode });
        apiKey = ResolveApiKey(apiKey, providerName, secretSection, endpoint, keyStore.GetSecretFor);
        headers = ResolveHeaders(headers, providerName, secretSection, endpoint, keyStore.GetSecretFor);

        try
        {
            var url = endpoint.TrimEnd('/') + "/models";

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (!string.IsNullOrWhiteSpace(apiKey))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
            headers.ApplyTo(request.Headers);

            var response = await _httpClient.SendAsync(request);
            // The body is read before the status check, but a non-success reply reports only its
            // numeric status.
            var rawBody = await response.Content.ReadAsStringAsync();

            // Every outcome past the endpoint check is a 200, with the failure carried in "error".
            if (!response.IsSuccessStatusCode)
                return Results.Ok(new { models = Array.Empty<object>(), error = $"HTTP {(int)response.StatusCode}" });

            try
            {
                using var doc = JsonDocument.Parse(rawBody);
                var models = new List<object>();
                // This expects an OpenAI-style list, { "data": [ { "id", ... } ] }. A missing or
                // non-array "data" yields an empty list with no error. An item without "id"
                // throws, and the whole list is replaced by that message.
                if (doc.RootElement.TryGetProperty("data", out var arr) && arr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in arr.EnumerateArray())
                    {
                        models.Add(new
                        {
                            id      = item.GetProperty("id").GetString(),
                            name    = item.TryGetProperty("name",     out var n) ? n.GetString() : null,
                            ownedBy = item.TryGetProperty("owned_by", out var o) ? o.GetString() : null,
                        });
                    }
                }
                return Results.Ok(new { models, error = (string?)null });
            }
            catch (Exception ex)
            {
                // Parse and shape failures land here; network and timeout failures land in the
                // outer catch.
                return Results.Ok(new { models = Array.Empty<object>(), error = ex.Message });
            }
        }
        catch (Exception ex)
        {
            return Results.Ok(new { models = Array.Empty<object>(), error = ex.Message });
        }
    }

    /// <summary>
    /// Backs the editor's <c>test_connection</c>: is the configured endpoint
    /// reachable, and - if a model is named - does it serve that model?
    ///
    /// The probe itself runs through <see cref="DalraDexProbeService"/>; this
    /// handler resolves the credentials and maps the reply.
    /// </summary>
    private static async Task<IResult> HandleTestConnection(ProviderProbeBody body, DalraDexProbeService probe, CancellationToken cancellationToken)
    {
        var endpoint = body.Endpoint;
        var model = body.Model;
        var providerName = body.ProviderName;
        var keyStore = new FilerSecretStore(FilerPaths.In("secrets.dat"), null);
        // A mismatch is reported as "unauthorized" with the fixed message, bypassing
        // DescribeFailure.
        if (StoredKeyIsForAnotherAddress(body.ApiKey, providerName, body.SecretSection, endpoint, keyStore.HasSecret, keyStore.GetSecretFor))
            return Results.Ok(new TestConnectionResult(
                reachable: false, modelCount: 0, models: [], modelAvailable: null,
                errorType: "unauthorized", errorMessage: KeyForAnotherAddress));
        var apiKey = ResolveApiKey(body.ApiKey, providerName, body.SecretSection, endpoint, keyStore.GetSecretFor);
        var headers = ResolveHeaders(body.Headers is { Count: > 0 } ? body.Headers : null, providerName, body.SecretSection, endpoint, keyStore.GetSecretFor);

        // With no provider name, the probe treats the endpoint as "openai-compatible". The model
        // is not sent; availability is judged locally from the returned ids.
        var reply = await probe.ProbeAsync(
            new ProbeRequest { Provider = string.IsNullOrWhiteSpace(providerName) ? "openai-compatible" : providerName!, Endpoint = endpoint, ApiKey = apiKey, Headers = headers },
            cancellationToken);

        return Results.Ok(ToTestConnectionResult(reply, model));
    }
}
