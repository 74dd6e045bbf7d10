using System.Text.Json;
using System.Text.Json.Nodes;

namespace DalraDex.Mcp.Sessions;

/// <summary>
/// Hook payloads a host chat turn shares across its drivers — <c>onToolCall</c> and
/// <c>onAgentComplete</c>.
/// </summary>
/// <remarks>
/// Software Architecture: A PATTERN — no Roslyn syntax. Payload SHAPE lives
/// here once, so no driver hand-rolls a second <c>onAgentComplete</c>.
/// </remarks>
public static class ChatTurnHooks
{
    /// <summary>
    /// The <c>onAgentComplete</c> summary's cap — one source for every driver.
    /// </summary>
    public const int CompleteSummaryMaxChars = 500;

    /// <summary>
    /// An <c>onToolCall</c> payload. One builder serves every driver, so the
    /// agent log's breadcrumb is shaped once.
    /// </summary>
    public static JsonObject ToolCall(string tool, JsonNode input, string output, bool success) => new()
    {
        ["toolId"] = tool,
        ["params"] = input,
        ["result"]  = output,
        ["success"] = success,
    };

    /// <summary>
    /// The <c>onAgentComplete</c> summary: the trimmed assistant text, cut at the cap with an
    /// ellipsis; <c>null</c> for a blank turn.
    /// </summary>
    public static string CompleteSummary(string assistantText) =>
        string.IsNullOrWhiteSpace(assistantText) ? null
        : assistantText.Trim() is { Length: > CompleteSummaryMaxChars } text
            ? text[..CompleteSummaryMaxChars] + "…"
            : assistantText.Trim();

    /// <summary>
    /// A tool call's INVOCATION, beside <see cref="ToolCall"/>'s outcome — the activity
    /// feed's parameters line. <c>null</c> when there is no input.
    /// </summary>
    public static JsonNode ToolInput(object input) =>
        input is null ? null : JsonSerializer.SerializeToNode(input);

    /// <summary>
    /// Raise <c>onAgentComplete</c> for a turn: <c>"completed"</c> without an error,
    /// <c>"failed"</c> with one.
    /// </summary>
    public static async Task RaiseTurnCompletedAsync(IPluginHookNotifier hooks,
        string sessionId, string channelId, IReadOnlyList<string> plugins,
        string assistantText, int durationMs, string error, CancellationToken ct = default)
    {
        // The status depends only on whether error is null, so an empty error string still reports
        // "failed". A 600-character reply is summarised as its first 500 characters plus "…".
        var completion = new AgentCompletion(
            CompleteSummary(assistantText),
            durationMs,
            error is null ? "completed" : "failed",
            error);
        await hooks.RaiseAsync("onAgentComplete",
            PluginHookPayloads.AgentComplete(sessionId, channelId, completion), plugins, ct);
    }
}
