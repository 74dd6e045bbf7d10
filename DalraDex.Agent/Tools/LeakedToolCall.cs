using ToolCallParser;

namespace DalraDex.Agent.Tools;

/// <summary>
/// Spotting a tool invocation that the model wrote out as text instead of actually invoking
/// the tool.
/// </summary>
/// <remarks>
/// Detection runs on <see cref="ToolCallMarkup"/>, the shared lexer. A reply counts as a leak
/// in three cases. It holds an unterminated span. It holds a well-formed <c>&lt;tool_call&gt;</c>
/// block. It holds a malformed block with a <c>&lt;function=</c> before that block's
/// <c>&lt;/tool_call&gt;</c>.
/// </remarks>
public static class LeakedToolCall
{
    /// <summary>
    /// Whether <paramref name="content"/> contains what looks like a tool invocation written
    /// as content rather than made as a call.
    /// </summary>
    public static bool ContainsLeakedTemplate(string content)
    {
        // The lexer reads the whole reply, so a leak is found anywhere in it, not just at the
        // start.
        var markup = ToolCallMarkup.Read(content);

        // An unterminated span is a leak on its own.
        if (markup.UnterminatedAt is not null)
            return true;

        // A well-formed block is a written-out call. A malformed one counts once it opens a
        // <function= before its own close.
        foreach (var block in markup.Blocks)
        {
            if (block.IsWellFormed)
                return true;

            // Only text from the block start to its own close counts. A <function= after that
            // close belongs to later text; with no close, the rest of the reply is searched.
            var rest = content.AsSpan(block.Start);
            var close = rest.IndexOf("</tool_call>", StringComparison.Ordinal);
            if (rest[..(close < 0 ? rest.Length : close)].IndexOf("<function=", StringComparison.Ordinal) >= 0)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Whether <paramref name="text"/> may have begun rendering tool-call markup: true
    /// whenever <see cref="ToolCallMarkup.Scan"/> does not classify it as plain visible text.
    /// </summary>
    /// <remarks>
    /// The streaming counterpart to <see cref="ContainsLeakedTemplate"/>.
    /// </remarks>
    public static bool MayBeLeakInProgress(ReadOnlySpan<char> text)
    {
        // Any non-default scan result counts, including a partial prefix, so text that may still
        // turn into markup is reported.
        return ToolCallMarkup.Scan(text) != default;
    }
}
