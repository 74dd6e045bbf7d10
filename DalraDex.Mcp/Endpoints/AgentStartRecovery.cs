using DalraDex.Mcp.Sessions;

namespace DalraDex.Mcp.Endpoints;

/// <summary>
/// The agent-start failure UX (operator lived: ~60-70% of crawls dead-ended
/// behind reload-only, and the "Failed" state needed a single home too).
///
/// ONE decision seam: BOTH the in-UI crawl path (AgentCrawlDivExecutor's
/// SpawnExecutor surfaces) AND the completion host (CrawlInvokeBridge, the
/// external MCP-caller path) consult the SAME <see cref="ShouldRespawn"/>. The
/// respawn must land in the agent-start MDC (the shared StartLog the panel
/// reads) — never as a directly-executed ToolCallRecord from the delegation
/// frame (MDC ordering law: a direct-execute shortcut precedes the
/// agent-start MDC in the persisted store; the persisted user-msg/crawl
/// (154-156) vs agent-start (157+) ordering is the proven-correct shape).
///
/// The respawn path is NEVER the proven Chat completion path (a
/// respawn is a fresh agent session and can only widen the folder; Chat-routed
/// crawls are EXEMPT). Completion-path spawn failures never reroute — re-spawn
/// + idempotent retry, right folder.
/// </summary>
public static class AgentStartRecovery
{
    /// <summary>The cryptic naming notice shared by both surfaces
    /// (user-message channel only; log channel stays gated by the retained
    /// agent_start_failed events).</summary>
    public const string StartFailureMessage =
        "The AI assistant couldn't start. Please try again in a moment.";

    /// <summary>True when a failed completion-path agent start must be respawned
    /// (the warm-continuation re-decision). Exempt: WorkingAgent-completion
    /// sessions (the proven path) and already-live sessions.</summary>
    public static bool ShouldRespawn(AgentSessionState state, bool isWorkingAgent)
        => state == AgentSessionState.Ended && !isWorkingAgent;
}
