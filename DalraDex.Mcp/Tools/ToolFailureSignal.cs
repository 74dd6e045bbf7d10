using System;
using System.Text.Json;
using ModelContextProtocol.Protocol;

namespace DalraDex.Mcp.Tools;

/// <summary>
/// Derives MCP <c>isError</c> from a tool's own structured output. Tools
/// return their success/error envelope in <c>structuredContent</c> or as a
/// JSON text body, and the SDK does not mark a result as an error unless the
/// tool body throws or is asked explicitly. Deriving the signal from the
/// response both shapes of tools already produce keeps the decision in one
/// place.
/// </summary>
/// <remarks>
/// Only raised, never cleared: a handler that set <c>IsError</c> itself must
/// not be overridden by a success-shaped body it wrote afterwards.
/// </remarks>
internal static class ToolFailureSignal
{
    public static CallToolResult Mark(CallToolResult result)
    {
        // IsError may be null; only an explicit true skips the check, so a null or false flag can
        // still be raised.
        if (result.IsError != true && ReportsFailure(result))
        {
            result.IsError = true;
        }

        return result;
    }

    internal static bool ReportsFailure(CallToolResult result)
    {
        // Structured content that reports success does not end the check; text blocks are still
        // examined.
        if (result.StructuredContent.HasValue && SaysFailed(result.StructuredContent.Value))
        {
            return true;
        }

        // Plain-text bodies count only when they are a JSON envelope with an
        // explicit failure; any other text, including text that merely starts
        // with '{', is left as a success.
        foreach (ContentBlock content in result.Content)
        {
            // Only bodies whose first character is '{' are parsed, so leading whitespace, arrays
            // and a lone brace stay successes.
            if (content is not TextContentBlock { Text: { Length: > 1 } text } || text[0] != '{')
            {
                continue;
            }

            try
            {
                using JsonDocument document = JsonDocument.Parse(text);
                if (SaysFailed(document.RootElement))
                {
                    return true;
                }
            }
            catch (JsonException)
            {
                // Plain-text success output that merely starts with '{'.
            }
        }

        return false;
    }

    private static bool SaysFailed(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        foreach (JsonProperty property in element.EnumerateObject())
        {
            // The first property named success in any casing decides; a missing property or a
            // string "false" counts as success.
            if (string.Equals(property.Name, "success", StringComparison.OrdinalIgnoreCase))
            {
                // Only an explicit `false` means failure.
                return property.Value.ValueKind == JsonValueKind.False;
            }
        }

        return false;
    }
}
