using System.Text.Json.Nodes;

namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// The text an MCP tool call sends out, recorded apart from file writes.
/// </summary>
public sealed record OutboundSend(string Tool, string Text)
{
    /// <summary>
    /// Entries kept for one run.
    /// </summary>
    public const int MaxPerRun = 20;

    /// <summary>
    /// Only a prefix of the send is recorded; the length is in chars.
    /// </summary>
    public const int MaxTextLength = 4000;

    /// <param name="tool">The tool name.</param>
    /// <returns>
    /// The send, one line per non-blank string field in the arguments' order, cut to
    /// <see cref="MaxTextLength"/>. Null when the arguments are not an object or hold no such field.
    /// </returns>
    public static OutboundSend? From(string tool, JsonNode? arguments)
    {
        if (arguments is not JsonObject { } fields)
            return null;

        var lines = new List<string>();
        foreach (var (name, value) in fields)
        {
            // Only string values count. Numbers, booleans, nulls, nested objects, arrays and blank
            // strings are skipped.
            if (value is JsonValue { } v && v.TryGetValue<string>(out var text) && !string.IsNullOrWhiteSpace(text))
                lines.Add($"{name}: {text}");
        }

        if (lines.Count == 0)
            return null;

        var joined = string.Join('\n', lines);
        // A cut send is exactly MaxTextLength chars. For example, 5000 chars become the first 3999
        // plus "…".
        return new OutboundSend(tool, joined.Length <= MaxTextLength ? joined : joined[..3999] + "…");
    }
}
