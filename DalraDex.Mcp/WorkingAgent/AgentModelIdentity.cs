using DalraDex.Rag.Services;

namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// What gets recorded as an execution's "which model" — resolved once per execution so every decision row of it
/// carries the same identity even if the user changes a model mid-run.
/// </summary>
/// <remarks>
/// <para>
/// This is what the chat router would use — recorded faithfully as the current best guess, not as a promise the
/// router makes.
/// </para>
/// <para>
/// "local" here is the machine's active local model: today the only local chat engine is LMSupply,
/// so the identity must come from <see cref="LocalModelManager"/> —
/// never from the <c>Execution:Engine</c> setting, which only selects the state-machine execution path.
/// </para>
/// </remarks>
public sealed class AgentModelIdentity
{
    private readonly Func<ModelRole, ResolvedChatRoute?> _route;
    private readonly Func<string?> _localModelId;

    /// <summary>
    /// With neither dependency supplied, every role resolves to null, and Resolve returns null.
    /// </summary>
    public AgentModelIdentity(LiveChatRouteResolver? resolver = null, LocalModelManager? localModels = null)
        : this(role => resolver?.Resolve(role), () => localModels?.CurrentModelId)
    {
    }

    /// <remarks>
    /// Internal so tests can drive identity without a loaded model or a real provider — a resolver whose role is
    /// unconfigurable and an <see cref="LocalModelManager"/> with no model loaded both resolve to "nothing".
    /// </remarks>
    internal AgentModelIdentity(Func<ResolvedChatRoute?> route, Func<string?> localModelId)
        : this((ModelRole _) => route(), localModelId)
    {
    }

    /// <remarks>The role-aware seam: generation work resolves its own channel, so a fast model's turn stamps the
    /// fast model's identity and not the agent's. <paramref name="route"/> is indexed by role.</remarks>
    internal AgentModelIdentity(Func<ModelRole, ResolvedChatRoute?> route, Func<string?> localModelId)
    {
        _route = route;
        _localModelId = localModelId;
    }

    /// <summary>The resolved identity, or <c>null</c> when no model is available right now.</summary>
    public ModelIdentity? Resolve(ModelRole role = ModelRole.Agent)
    {
        var resolved = _route(role);
        if (resolved is null)
            return null;
        var route = resolved.Value;

        if (route.IsLocal)
        {
            var loaded = _localModelId();
            // The loaded model's id wins over the route's configured name. "auto" with nothing
            // loaded records a null id. Any other configured name is recorded as is.
            var model = !string.IsNullOrWhiteSpace(loaded)
                ? loaded
                : string.Equals(route.Model, "auto", StringComparison.OrdinalIgnoreCase)
                    ? null // auto but nothing downloaded yet — identity is just unknown, not wrongly-known
                    : route.Model;
            return new ModelIdentity("local", model);
        }

        // The provider is the endpoint's host; a relative, unparsable or hostless endpoint is
        // recorded as "remote".
        var provider = Uri.TryCreate(route.Endpoint, UriKind.Absolute, out var endpoint) && !string.IsNullOrEmpty(endpoint.Host)
            ? endpoint.Host
            : "remote";
        // A blank model name is recorded as null, not as an empty string.
        return new ModelIdentity(provider, string.IsNullOrWhiteSpace(route.Model) ? null : route.Model);
    }

    /// <summary>
    /// The <see cref="AgentToolExecutionFactoryOptions.RunModelSpec"/> a generation-capable execution should
    /// carry, or <c>null</c> when the role falls back to the agent's own route.
    /// </summary>
    /// <remarks>
    /// <c>provider/model</c> when the role resolves a model of its own, bare <c>provider</c> when the role's
    /// route names no model, and <c>null</c> when the role is the agent, resolves no provider, or resolves the
    /// agent's own route (generation then resolves the shared default).
    /// </remarks>
    public string? RunModelSpec(ModelRole role)
    {
        if (role == ModelRole.Agent)
            return null;

        var resolved = _route(role);
        // A route with no provider name yields no spec.
        if (resolved is null || string.IsNullOrEmpty(resolved.Value.ProviderName))
            return null;
        var route = resolved.Value;

        // A role that resolves to the agent's own route is not a declaration.
        var agent = _route(ModelRole.Agent);
        // Record-struct equality compares every field, so only a route identical to the agent's is
        // treated as a fallback.
        if (agent is not null && agent.Value.Equals(route))
            return null;

        // ProviderName "p" with Model "m" gives "p/m"; with a blank model it gives "p".
        return string.IsNullOrWhiteSpace(route.Model)
            ? route.ProviderName
            : $"{route.ProviderName}/{route.Model}";
    }
}
