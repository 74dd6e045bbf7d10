using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace DalraDex.Mcp.Extensions;

/// <summary>
/// Maps MCP HTTP endpoints using the ModelContextProtocol.AspNetCore SDK,
/// plus the Filer-specific chat and model management endpoints.
/// </summary>
public static class McpEndpointExtensions
{
    /// <summary>
    /// Call this only once. Each Map*Endpoints call adds routes, so a second call would register
    /// duplicate routes that fail as ambiguous matches when requested.
    /// </summary>
    public static WebApplication MapFilerMcpEndpoints(this WebApplication app)
    {
        // Per-agent session scope. When a request carries an agent session id
        // (see Hosting.CallerScope), it is applied to the per-request
        // ISessionScopeProvider.
        //
        // The middleware is registered via app.Use BEFORE MapMcp so the
        // scope override is in place before MCP tool / resource handlers
        // fire. Requests without an agent session id pass through with the
        // default ISessionScopeProvider.
        app.Use(async (HttpContext context, Func<Task> next) =>
        {
            var agentSessionId = DalraDex.Mcp.Hosting.CallerScope.AgentSessionId(context);
            if (agentSessionId != null)
            {
                // GetService returns null when the provider isn't registered. In that case the id
                // is dropped and the request continues with no scope override.
                var sessionScope = context.RequestServices.GetService<DalraDex.Mcp.Sessions.ISessionScopeProvider>();
                if (sessionScope != null)
                {
                    sessionScope.SessionId = agentSessionId;
                }
            }
            // This is awaited on both branches, so this middleware never short-circuits or writes
            // a response itself.
            await next();
        });

        // MCP protocol endpoint (Model Context Protocol SDK)
        app.MapMcp("");

        // Filer Desktop IPC endpoints
        Endpoints.ChatEndpoints.MapChatEndpoints(app);
        // Endpoint routing picks a route by pattern and precedence, not by the order of these
        // calls, so this list can be reordered. Two groups claiming the same pattern and verb
        // conflict instead.
        Endpoints.AiCompletionEndpoints.MapAiCompletionEndpoints(app);
        Endpoints.FileEndpoints.MapFileEndpoints(app);
        Endpoints.PinnedFolderEndpoints.MapPinnedFolderEndpoints(app);
        Endpoints.ProfileEndpoints.MapProfileEndpoints(app);
        Endpoints.UserRecordsEndpoints.MapUserRecordsEndpoints(app);
        Endpoints.TelemetryEndpoints.MapTelemetryEndpoints(app);
        Endpoints.StatusEndpoints.MapStatusEndpoints(app);
        Endpoints.SessionEndpoints.MapSessionEndpoints(app);
        Endpoints.EvalEndpoints.MapEvalEndpoints(app);
        Endpoints.ConfigEndpoints.MapConfigEndpoints(app);
        Endpoints.ModelsEndpoints.MapModelsEndpoints(app);
        Endpoints.LocalModelsEndpoints.MapLocalModelsEndpoints(app);
        Endpoints.AgentEndpoints.MapAgentEndpoints(app);
        Endpoints.VersionEndpoints.MapVersionEndpoints(app);
        Endpoints.WorkingAgentEndpoints.MapWorkingAgentEndpoints(app);
        Endpoints.SkillEndpoints.MapSkillEndpoints(app);
        Endpoints.TriggerEndpoints.MapTriggerEndpoints(app);
        Endpoints.ChannelEndpoints.MapChannelEndpoints(app);
        Endpoints.CollectionEndpoints.MapCollectionEndpoints(app);
        Endpoints.EmbeddingIdentityEndpoints.MapEmbeddingIdentityEndpoints(app);
        Endpoints.CapabilityEndpoints.MapCapabilityEndpoints(app);
        Endpoints.LedgerEndpoints.MapLedgerEndpoints(app);
        Endpoints.DiagnosticsEndpoints.MapDiagnosticsEndpoints(app);
        Endpoints.SupportBundleEndpoints.MapSupportBundleEndpoints(app);
        Endpoints.VaultEventEndpoints.MapVaultEventEndpoints(app);
        Endpoints.MediaRuntimeEndpoints.MapMediaRuntimeEndpoints(app);
        Endpoints.AccountEndpoints.MapAccountEndpoints(app);
        Endpoints.MicrosoftAuthEndpoints.MapMicrosoftAuthEndpoints(app);
        Endpoints.PluginRuntimeEndpoints.MapPluginRuntimeEndpoints(app);
        Endpoints.PluginManagerEndpoints.MapPluginManagerEndpoints(app);
        Endpoints.PluginInstallRequestEndpoints.MapPluginInstallRequestEndpoints(app);
        Endpoints.PluginMcpEndpoints.MapPluginMcpEndpoints(app);

        // Returns the same instance so further calls can be chained.
        return app;
    }
}
