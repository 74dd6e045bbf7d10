using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using DalraDex.Mcp.Hosting;
using DalraDex.Rag;
using DalraDex.Rag.Options;
using DalraDex.Rag.Services;
using DalraDex.Secrets;
using DalraDex.Search;

namespace DalraDex.Mcp.Endpoints;

/// <summary>
/// Configuration API endpoints.
/// </summary>
public static class ConfigEndpoints
{
    /// <summary>
    /// Registers configuration endpoints.
    /// </summary>
    public static void MapConfigEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/api/config").RequireLocalUser();
        group.MapUiConfigEndpoints();

        group.MapGet("/", HandleGetConfig);
        group.MapPut("/", HandlePutConfig);
        group.MapPut("/secrets", HandlePutSecrets);
        group.MapPost("/secrets/status", HandleSecretsStatus);
        // Apply status for the live chat provider (PROVIDER-NEUTRAL.md): was the
        // saved config actually applied, or what's the code of the failure?
        group.MapGet("/apply-status", (IServiceProvider services) =>
            Results.Ok(ApplyStatusOf(services.GetService<LiveChatRouteResolver>())));
    }

    /// <summary>
    /// The apply status response: whether the saved chat provider was applied to the
    /// live process, and the failure code when it wasn't (null = applied).
    /// </summary>
    internal sealed record ConfigApplyStatus(bool Applied, string? Code);

    /// <summary>
    /// Pure mapping from the resolver's last apply outcome to the response, so the
    /// endpoint shape (applied + code) is pinned by contract tests without booting the
    /// host. Precondition: resolver may be null (registration opt-out / host not yet
    /// built) — reported as applied (nothing failed to apply).
    /// </summary>
    internal static ConfigApplyStatus ApplyStatusOf(LiveChatRouteResolver? resolver)
    {
        if (resolver is null) return new ConfigApplyStatus(true, null);

        // Drive a resolve first so the status reflects the saved config, not a stale
        // pre-startup outcome (apply-status polling after a save relies on this).
        resolver.Resolve();
        var code = resolver.LastApplyFailureCode;
        return new ConfigApplyStatus(code is null, code);
    }

    private static IResult HandleGetConfig(IOptions<FilerRagOptions> ragOptions)
    {
        var rag = ragOptions.Value;

        return Results.Ok(new
        {
            chat = new
            {
                enabled = rag.Chat.Enabled,
                provider = rag.Chat.Provider,
                endpoint = rag.Chat.Endpoint,
                model = rag.Chat.Model
            },
            embedding = new
            {
                provider = rag.Embedding.Provider,
                model = rag.Embedding.Model,
                endpoint = rag.Embedding.Endpoint
            },
            reranker = new
            {
                enabled = rag.Reranker.Enabled,
                provider = rag.Reranker.Provider,
                model = rag.Reranker.Model,
                endpoint = rag.Reranker.Endpoint
            },
            vectorDimension = rag.VectorDimension
        });
    }

    private static async Task<IResult> HandlePutConfig(
        HttpRequest request,
        IOptionsMonitor<FilerRagOptions> ragMonitor,
        IServiceProvider services)
    {
        try
        {
            var payload = await request.ReadFromJsonAsync<ConfigUpdateRequest>();
            if (payload is null)
            {
                return Results.BadRequest(new { error = "Invalid body", code = "request_invalid" });
            }

            var restartRequired = payload.Embedding is not null || payload.Reranker is not null;

            // Apply chat provider change in-process so users don't have to
            // restart for "local" toggle. Other fields require a restart.
            if (payload.Chat?.Provider is { } newProvider)
            {
                var isLocal = string.Equals(newProvider, "local", StringComparison.OrdinalIgnoreCase);
                var manager = services.GetService<LocalModelManager>();
                if (manager is not null)
                {
                    var requested = RequestedLocalModel(payload.Chat);
                    var targetSelection = FilerChatOptions.EffectiveFor(
                        requested, ragMonitor.CurrentValue.Chat.PreferredModelFloor);
                    switch (DecideLocalLifecycle(isLocal, targetSelection, manager.SelectedModel,
                                                 manager.CurrentModel is not null))
                    {
                        case LocalLifecycle.Unload:
                            await manager.UnloadAsync();
                            break;
                        case LocalLifecycle.Load:
                            await LoadSavedLocalModelAsync(
                                manager, requested, targetSelection,
                                ragMonitor.CurrentValue.Offline.MaxContextLength);
                            break;
                    }
                }
            }

            return Results.Ok(new { updated = true, restartRequired });
        }
        catch (Exception ex)
        {
            return Results.Ok(new { updated = false, error = ex.Message });
        }
    }

    internal enum LocalLifecycle { None, Unload, Load }

    /// <summary>
    /// Decide the local-model lifecycle a config save should trigger, after chat
    /// retirement (PROVIDER-NEUTRAL.md): "local" is just another chat provider, so a
    /// save on a local route (re)loads the loader-built-in model. Local→local does NOT
    /// unload — loads run under unchanged-endpoint semantics, keeping the same-model
    /// no-op and the embedder/reranker-safe two-slot preservation; any non-local
    /// provider unloads. That preservation is ONLY safe because a chat model can never
    /// BE an embedder/reranker: the generative catalog the selection resolves to
    /// contains no embedding/reranking entries (pinned by the LocalCatalogProfile
    /// roles/consumers gates). Pure, so the lifecycle rule is testable.
    /// Precondition: requestedModel is concrete ("auto" is accepted: re-resolves against
    /// the profile); isLocal reflects the desired (new) provider.
    /// Postcondition: LocalLifecycle.Load iff isLocal && not the selected model;
    /// Unload iff !isLocal and a model is loaded; else None.
    /// </summary>
    internal static LocalLifecycle DecideLocalLifecycle(
        bool isLocal, string requestedModel, string selectedModel, bool localModelLoaded)
    {
        if (!isLocal) return localModelLoaded ? LocalLifecycle.Unload : LocalLifecycle.None;
        return string.Equals(requestedModel, selectedModel, StringComparison.OrdinalIgnoreCase)
            ? LocalLifecycle.None
            : LocalLifecycle.Load;
    }

    private static string RequestedLocalModel(ChatConfigUpdate chat)
    {
        if (string.IsNullOrWhiteSpace(chat.Model)) return "auto";
        return chat.Model;
    }

    /// <summary>
    /// Background-loads the saved local model, falling back to the loader's recommended
    /// chat chain only if the saved model cannot load. This avoids replacing a valid
    /// user/curated choice with the profile-derived chain merely because the save
    /// restarted the process. A download-requiring load is surfaced as a pending
    /// consent (handed to the UI) instead of silently pulling. Fire-and-forget
    /// (not awaited) so the HTTP response returns promptly;
    /// SwitchWithFallbackChainAsync itself awaits the load.
    /// </summary>
    private static async Task LoadSavedLocalModelAsync(
        LocalModelManager manager, string modelId, string selection, int? maxContextLength)
    {
        var chain = LocalAutoModelResolver.BuildLoadChain(
            modelId, LocalAutoModelResolver.DefaultBudgetContextLength, true);
        var runnable = await LocalModelDownloadGate.FilterToCachedAsync(
            chain, LocalModelDownloadGate.OfflineProbe(manager.Lifecycle));
        if (runnable.Count == 0)
        {
            manager.SetPendingDownloadConsent(LocalModelDownloadGate.Describe(chain[0]));
            return;
        }
        _ = Task.Run(() => manager.SwitchWithFallbackChainAsync(
            runnable, maxContextLength, selection: selection,
            awaitReady: true, allowTierFallback: false));
    }

    private static async Task<IResult> HandlePutSecrets(HttpRequest request)
    {
        var payload = await request.ReadFromJsonAsync<SecretsUpdateRequest>();
        if (payload is null)
        {
            return Results.BadRequest(new { error = "Invalid body", code = "request_invalid" });
        }

        var secretStore = new FilerSecretStore(FilerPaths.In("secrets.dat"));
        var unsaved = new List<string>();

        try
        {
            // A key is saved only beside its endpoint's proven origin
            // (SECRET-PROVENANCE.md); a rejected write is reported back below
            // instead of vanishing silently.
            void SetOrRemove(string? value, string section, string key, string? origin, string label)
            {
                if (value is null) return; // unchanged
                if (value.Length == 0) { secretStore.RemoveSecret(section, key); return; }
                if (origin is null) { unsaved.Add(label); return; }
                secretStore.SetSecret(section, key, value, origin);
            }

            // Per-header headers dictionaries (UI-LANGUAGE-MODEL-ARCH.md):
            // the editor's whole map (empty map = unchanged). Header bags are origin-bound
            // like the key itself (SECRET-PROVENANCE.md).
            void SetOrRemoveHeaders(Dictionary<string, string>? headers, string section,
                                    string key, string? origin, string label)
            {
                if (headers is null || headers.Count == 0) return; // unchanged
                SetOrRemove(System.Text.Json.JsonSerializer.Serialize(headers),
                    section, key, origin, label);
            }

            // Any named provider's secrets — saved providers open fresh from the
            // secure store, so their key (and headers) must persist beside the active one
            // (SECURITY-TRUST-MODEL.md).
            void SetChatSecrets(ChatProviderSecret? entry)
            {
                var name = entry?.Name;
                if (name is not { Length: > 0 }) return;
                var origin = SecretOrigin.Of(entry!.Endpoint, name);
                SetOrRemove(entry.ApiKey, "chat", name, origin, name);
                SetOrRemoveHeaders(entry.Headers, "chat-headers", name, origin, name);
            }

            // Account provider entry (ACCOUNT-PROVIDER.md); omitted = untouched.
            SetChatSecrets(payload.Provider);
            // Sub-provider override (CHAT-SUB-PROVIDER.md): persisted separately so the
            // active one opens first but switching back restores this.
            SetChatSecrets(payload.ChatOverride);
            if (payload.Providers is not null)
            {
                foreach (var entry in payload.Providers) SetChatSecrets(entry);
            }

            var embeddingOrigin = SecretOrigin.Of(payload.EmbeddingEndpoint, "embedding");
            var rerankerOrigin = SecretOrigin.Of(payload.RerankerEndpoint, "reranker");
            SetOrRemove(payload.EmbeddingApiKey, "embedding", "_active",
                        embeddingOrigin, "embedding");
            SetOrRemove(payload.RerankerApiKey, "reranker", "_active",
                        rerankerOrigin, "reranker");
            SetOrRemoveHeaders(payload.EmbeddingHeaders, "embedding-headers", "_active",
                               embeddingOrigin, "embedding");
            SetOrRemoveHeaders(payload.RerankerHeaders, "reranker-headers", "_active",
                               rerankerOrigin, "reranker");

            return unsaved.Count == 0
                ? Results.Ok(new { updated = true })
                : Results.Ok(new
                  {
                      updated = false,
                      error = "The key was not saved for " + string.Join(", ", unsaved.Distinct())
                            + ": its address is not a web address (http or https).",
                  });
        }
        catch (PlatformNotSupportedException ex)
        {
            return Results.Ok(new { updated = false, error = ex.Message });
        }
    }

    private static async Task<IResult> HandleSecretsStatus(HttpRequest request)
    {
        // Stored keys are origin-bound (SECRET-PROVENANCE.md): we send the origins the
        // form is about to save to, and report "saved" only for a key the store proved
        // for exactly that origin — a key stored at another address is honestly "not
        // saved" here too (it binds at reconcile/self-heal, not at this preview).
        var payload = await request.ReadFromJsonAsync<SecretsStatusRequest>()
            ?? new SecretsStatusRequest(null, null, null);
        var secretStore = new FilerSecretStore(FilerPaths.In("secrets.dat"));
        bool Proven(string section, string key, string? endpoint, string scope)
        {
            if (!secretStore.HasSecret(section, key)) return false;
            var origin = SecretOrigin.Of(endpoint, scope);
            return origin is not null && string.Equals(
                secretStore.GetBinding(section, key), origin, StringComparison.Ordinal);
        }
        // Per-provider chat key + headers status (PROVIDER-CENTRIC.md.) Dedupe by name,
        // first wins: a malformed payload (duplicate names) would make ToDictionary
        // throw and the status fetch on every provider switch would fail.
        var providers = (payload.Providers ?? new List<ProviderAddress>())
            .Where(p => p.Name is { Length: > 0 })
            .GroupBy(p => p.Name, StringComparer.Ordinal)
            .Select(g => g.First())
            .ToList();
        bool Saved(ProviderAddress p) => Proven("chat", p.Name!, p.Endpoint, p.Name!);
        bool HeadersSaved(ProviderAddress p) => Proven("chat-headers", p.Name!, p.Endpoint, p.Name!);
        var chatApiKeysSaved = providers.ToDictionary(p => p.Name!, Saved);
        var chatHeadersSaved = providers.ToDictionary(p => p.Name!, HeadersSaved);

        return Results.Ok(new
        {
            chatApiKeysSaved,
            embeddingApiKeySaved = Proven("embedding", "_active", payload.EmbeddingEndpoint, "embedding"),
            rerankerApiKeySaved = Proven("reranker", "_active", payload.RerankerEndpoint, "reranker"),
            chatHeadersSaved,
            embeddingHeadersSaved = Proven("embedding-headers", "_active", payload.EmbeddingEndpoint, "embedding"),
            rerankerHeadersSaved = Proven("reranker-headers", "_active", payload.RerankerEndpoint, "reranker"),
        });
    }

    /// <param name="Chat">Chat provider configuration.</param>
    /// <param name="Embedding">Embedding configuration.</param>
    /// <param name="Reranker">Reranker configuration.</param>
    private sealed record ConfigUpdateRequest(
        ChatConfigUpdate? Chat,
        EmbeddingConfigUpdate? Embedding,
        RerankerConfigUpdate? Reranker);

    /// <param name="Providers">Every provider's entry (active one included; its ApiKey,
    /// when sent, wins the active channels).</param>
    /// <param name="Provider">Account provider entry (ACCOUNT-PROVIDER.md) — shape
    /// mirrors a chat provider's.</param>
    /// <param name="EmbeddingApiKey">Embedding API key.</param>
    /// <param name="RerankerApiKey">Reranker API key.</param>
    /// <param name="EmbeddingHeaders">Embedding per-header headers (empty map = unchanged).</param>
    /// <param name="RerankerHeaders">Reranker per-header headers (empty map = unchanged).</param>
    /// <param name="EmbeddingEndpoint">Embedding endpoint (anchors the embedding
    /// key/headers to their proven origin; SECRET-PROVENANCE.md).</param>
    /// <param name="RerankerEndpoint">Reranker endpoint (same anchoring).</param>
    /// <param name="ChatOverride">Third-party override (CHAT-SUB-PROVIDER.md): its key/
    /// headers persist under their own name regardless of the active provider; endpoints
    /// persist via plain config, not here.</param>
    private sealed record SecretsUpdateRequest(
        List<ChatProviderSecret>? Providers,
        ChatProviderSecret? Provider,
        ChatProviderSecret? ChatOverride,
        string? EmbeddingApiKey,
        string? RerankerApiKey,
        Dictionary<string, string>? EmbeddingHeaders,
        Dictionary<string, string>? RerankerHeaders,
        string? EmbeddingEndpoint = null,
        string? RerankerEndpoint = null);

    /// <param name="Headers">Per-header headers (empty map = unchanged).</param>
    /// <param name="Endpoint">The provider's current endpoint — anchors the key/
    /// header bag to its proven origin (SECRET-PROVENANCE.md); omitted = unproven.</param>
    private sealed record ChatProviderSecret(
        string? Name, string? ApiKey, Dictionary<string, string>? Headers,
        string? Endpoint = null);

    /// <summary>Providers are identified by name + current endpoint, never a secret.</summary>
    private sealed record SecretsStatusRequest(
        List<ProviderAddress>? Providers, string? EmbeddingEndpoint, string? RerankerEndpoint);

    private sealed record ProviderAddress(string? Name, string? Endpoint);

    /// <param name="Provider">Provider name.</param>
    /// <param name="Endpoint">Endpoint URL.</param>
    /// <param name="ApiKey">API key.</param>
    /// <param name="Model">Model identifier.</param>
    private sealed record ChatConfigUpdate(
        string? Provider,
        string? Endpoint,
        string? ApiKey,
        string? Model);

    /// <param name="Provider">Provider name.</param>
    /// <param name="Model">Model identifier.</param>
    /// <param name="Endpoint">Endpoint URL.</param>
    /// <param name="ApiKey">API key.</param>
    /// <param name="Dimensions">Vector dimensions.</param>
    private sealed record EmbeddingConfigUpdate(
        string? Provider,
        string? Model,
        string? Endpoint,
        string? ApiKey,
        int? Dimensions);

    /// <param name="Enabled">Whether reranking is enabled.</param>
    /// <param name="Provider">Provider name.</param>
    /// <param name="Model">Model identifier.</param>
    /// <param name="Endpoint">Endpoint URL.</param>
    /// <param name="ApiKey">API key.</param>
    private sealed record RerankerConfigUpdate(
        bool? Enabled,
        string? Provider,
        string? Model,
        string? Endpoint,
        string? ApiKey);
}
