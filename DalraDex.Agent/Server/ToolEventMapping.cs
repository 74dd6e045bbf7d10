using IronHive.Agent.Loop;
using MelnoTro.Host.Protocol;
using Microsoft.Extensions.Logging;

namespace DalraDex.Agent.Server;

/// <summary>
/// Pure helper that translates an IronHive <see cref="ToolCallChunk"/> into an
/// IronHive <see cref="ToolStartEvent"/>.
///
/// <c>ToolCallChunk</c> has only the raw deltas (<see cref="ToolCallChunk.NameDelta"/>,
/// <see cref="ToolCallChunk.ArgumentsDelta"/> as a JSON string) — there is no pre-parsed
/// argument dictionary. The mapping therefore tries to JSON-parse the arguments delta;
/// when the chunk isn't complete yet or the delta isn't valid JSON, the resulting
/// input is null.
/// </summary>
public static partial class ToolEventMapping
{
    /// <summary>
    /// Build a <see cref="ToolStartEvent"/> from a tool-call chunk. Returns <c>null</c>
    /// when the chunk has no name yet (intermediate streaming frames which only carry
    /// argument deltas).
    /// </summary>
    public static ServerEvent? BuildToolStartEvent(ToolCallChunk chunk, ILogger? logger = null)
    {
        // A null name marks a continuation frame carrying only argument deltas. An empty name is
        // not null and still produces an event.
        if (chunk.NameDelta is null)
        {
            return null;
        }

        // An empty chunk id is sent as null rather than "".
        return new ToolStartEvent(
            Tool: chunk.NameDelta,
            Input: TryParseArguments(chunk, logger),
            Id: string.IsNullOrEmpty(chunk.Id) ? null : chunk.Id);
    }

    private static System.Text.Json.JsonElement? TryParseArguments(ToolCallChunk chunk, ILogger? logger)
    {
        // An incomplete chunk may hold partial JSON, so no parse is tried and the input stays
        // null.
        if (!chunk.IsComplete)
        {
            return null;
        }

        // Blank arguments give a null input without logging a parse failure.
        if (string.IsNullOrWhiteSpace(chunk.ArgumentsDelta))
        {
            return null;
        }

        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(chunk.ArgumentsDelta);
            // Clone, because the root element would not outlive the disposed document.
            return doc.RootElement.Clone();
        }
        catch (System.Text.Json.JsonException ex)
        {
            // Not valid JSON: leave the input null. Logged at Debug so the
            // discard is visible in the logs.
            if (logger is not null)
            {
                // The raw argument text is logged verbatim, and only when a logger was supplied.
                LogArgumentsDeltaParseFailed(
                    logger,
                    tool: chunk.NameDelta ?? "<unknown>",
                    raw: chunk.ArgumentsDelta,
                    exception: ex);
            }
            return null;
        }
    }

    [LoggerMessage(
        EventId = 7301,
        Level = LogLevel.Debug,
        Message = "Failed to parse ToolCallChunk.ArgumentsDelta for tool '{Tool}' — Input will be null. Raw: {Raw}")]
    private static partial void LogArgumentsDeltaParseFailed(ILogger logger, string tool, string raw, Exception exception);
}
