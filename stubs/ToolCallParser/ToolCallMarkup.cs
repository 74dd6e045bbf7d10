// A small replacement of the ToolCallParser package, which no registry here serves.
using System.Text.Json;

namespace ToolCallParser;

/// <summary>What a piece of model text is, as far as tool-call markup goes.</summary>
public enum MarkupKind
{
    Text,
    ToolCall,
    FunctionTag,
}

/// <summary>One <c>&lt;tool_call&gt;</c> block: where it opens, and whether it holds a readable call.</summary>
public readonly record struct ToolCallBlock(int Start, int Length, bool IsWellFormed);

public sealed record ToolCallMarkupResult(IReadOnlyList<ToolCallBlock> Blocks, int? UnterminatedAt);

/// <summary>The lexer for tool calls a model wrote out as text instead of calling them.</summary>
public static class ToolCallMarkup
{
    private const string Open = "<tool_call>";
    private const string Close = "</tool_call>";

    public static ToolCallMarkupResult Read(string content)
    {
        var blocks = new List<ToolCallBlock>();
        var at = 0;
        while ((at = content.IndexOf(Open, at, StringComparison.Ordinal)) >= 0)
        {
            var close = content.IndexOf(Close, at + Open.Length, StringComparison.Ordinal);
            if (close < 0)
                return new(blocks, at);
            var inner = content[(at + Open.Length)..close];
            blocks.Add(new ToolCallBlock(at, close + Close.Length - at, IsCall(inner)));
            at = close + Close.Length;
        }
        return new(blocks, null);
    }

    /// <summary><see cref="MarkupKind.Text"/> (the default) unless the text carries call markup.</summary>
    public static MarkupKind Scan(ReadOnlySpan<char> text)
    {
        if (text.IndexOf(Open, StringComparison.Ordinal) >= 0)
            return MarkupKind.ToolCall;
        if (text.IndexOf("<function=", StringComparison.Ordinal) >= 0)
            return MarkupKind.FunctionTag;
        return MarkupKind.Text;
    }

    // A call is a JSON object with a name, or a <function=name> tag that closes.
    private static bool IsCall(string inner)
    {
        var trimmed = inner.Trim();
        if (trimmed.StartsWith("<function=", StringComparison.Ordinal))
            return trimmed.Contains("</function>", StringComparison.Ordinal);
        try
        {
            using var doc = JsonDocument.Parse(trimmed);
            return doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("name", out _);
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
