/*
 * Serves three read-only GET routes under a per-agent ledger path: a filtered list of entries, a
 * check of whether a rule already handled a content hash, and stage counts for one path. Each
 * handler first looks up the agent in WorkingAgentStore and returns 404 if it is missing. It then
 * opens a SqlitePipelineLedger over that agent's folder for the one request and disposes it when
 * the handler returns, so nothing is shared between requests.
 */
using DalraDex.Mcp.WorkingAgent;
using DalraDex.Mcp.WorkingAgent.Pipeline;

namespace DalraDex.Mcp.Endpoints;

/// <summary>
/// Read-only REST API for agent pipeline ledger entries.
/// </summary>
public static class LedgerEndpoints
{
    public static IEndpointRouteBuilder MapLedgerEndpoints(this IEndpointRouteBuilder app)
    {
        // The {agentId} route segment binds by name to the agentId parameter of every handler in
        // this group.
        var group = app.MapGroup("/api/agents/{agentId}/ledger")
            .WithTags("Ledger");

        // GET /api/agents/{agentId}/ledger
        group.MapGet("/", QueryLedger);

        // GET /api/agents/{agentId}/ledger/dedup?ruleId=...&contentHash=...
        group.MapGet("/dedup", CheckDedup);

        // GET /api/agents/{agentId}/ledger/stages?path=...
        group.MapGet("/stages", GetStageCounts);

        return app;
    }

    // ------------------------------------------------------------------
    // GET /api/agents/{agentId}/ledger — query ledger entries
    // ------------------------------------------------------------------

    private static async Task<IResult> QueryLedger(
        string agentId,
        WorkingAgentStore store,
        ILoggerFactory loggerFactory,
        HttpContext httpContext,
        string? triggerType = null,
        string? ruleId = null,
        string? stageKey = null,
        string? since = null,
        int limit = 100,
        CancellationToken ct = default)
    {
        var agent = await store.GetAgentAsync(agentId, ct);
        if (agent is null)
            return Results.NotFound(new { error = "Agent not found" });

        // Extract metadata filters from query string (meta.* params)
        Dictionary<string, string>? metadataFilters = null;
        // Turns each query parameter named meta.<key> into a metadata filter; for example,
        // ?meta.source=inbox yields the filter source=inbox. The prefix match ignores case, but
        // the rest of the key is kept as written. Parameters with an empty key or an empty value
        // are skipped, so metadataFilters stays null when no usable filter is present.
        foreach (var (key, values) in httpContext.Request.Query)
        {
            if (!key.StartsWith("meta.", StringComparison.OrdinalIgnoreCase))
                continue;
            // Drops the five characters of "meta.".
            var metaKey = key[5..];
            // A repeated parameter arrives as its values joined by commas, and a later key that
            // matches an earlier one overwrites it.
            if (string.IsNullOrEmpty(metaKey) || string.IsNullOrEmpty(values.ToString()))
                continue;
            metadataFilters ??= new Dictionary<string, string>();
            metadataFilters[metaKey] = values.ToString();
        }

        // Since is parsed with the invariant culture, so the date format does not depend on the
        // server locale. Limit is clamped so that 0 becomes 1 and 5000 becomes 1000.
        var query = new LedgerQuery
        {
            AgentId = agentId,
            TriggerType = triggerType,
            RuleId = ruleId,
            StageKey = stageKey,
            Since = string.IsNullOrWhiteSpace(since) ? null : DateTimeOffset.Parse(since, System.Globalization.CultureInfo.InvariantCulture),
            Limit = Math.Clamp(limit, 1, 1000),
            MetadataFilters = metadataFilters
        };

        // The await using disposes the ledger asynchronously once the response object is built.
        await using var ledger = new SqlitePipelineLedger(agent.FolderPath,
            loggerFactory.CreateLogger<SqlitePipelineLedger>());
        var entries = await ledger.QueryAsync(query, ct);

        return Results.Ok(new
        {
            agentId,
            count = entries.Count,
            entries
        });
    }

    // ------------------------------------------------------------------
    // GET /api/agents/{agentId}/ledger/dedup — check if content was processed
    // ------------------------------------------------------------------

    private static async Task<IResult> CheckDedup(
        string agentId,
        WorkingAgentStore store,
        ILoggerFactory loggerFactory,
        string ruleId,
        string contentHash,
        CancellationToken ct = default)
    {
        var agent = await store.GetAgentAsync(agentId, ct);
        if (agent is null)
            return Results.NotFound(new { error = "Agent not found" });

        await using var ledger = new SqlitePipelineLedger(agent.FolderPath,
            loggerFactory.CreateLogger<SqlitePipelineLedger>());
        // Both ruleId and contentHash are required query parameters.
        var processed = await ledger.HasProcessedAsync(ruleId, contentHash, ct);

        return Results.Ok(new { ruleId, contentHash, processed });
    }

    // ------------------------------------------------------------------
    // GET /api/agents/{agentId}/ledger/stages — stage counts for a path
    // ------------------------------------------------------------------

    private static async Task<IResult> GetStageCounts(
        string agentId,
        WorkingAgentStore store,
        ILoggerFactory loggerFactory,
        string path,
        CancellationToken ct = default)
    {
        var agent = await store.GetAgentAsync(agentId, ct);
        if (agent is null)
            return Results.NotFound(new { error = "Agent not found" });

        await using var ledger = new SqlitePipelineLedger(agent.FolderPath,
            loggerFactory.CreateLogger<SqlitePipelineLedger>());
        var counts = await ledger.GetStageCountsAsync(path, ct);

        // The requested path is echoed back under the name fileId.
        return Results.Ok(new { fileId = path, stages = counts });
    }
}
