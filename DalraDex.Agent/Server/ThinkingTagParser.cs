namespace DalraDex.Agent.Server;

/// <summary>
/// Buffers text deltas and splits them at reasoning-tag boundaries the model
/// emits inline (a trailing partial tag is held until the next delta), so
/// streamed &lt;think&gt;...&lt;/think&gt; blocks are told apart from answer text.
/// </summary>
public sealed class ThinkingTagParser
{
    private const string ThinkOpenTag = "<think>";
    private const string ThinkCloseTag = "</think>";

    private string _buffer = "";
    private bool _insideThink;

    /// <summary>Feed one delta; yields the pieces that are complete so far, tagged by thinking state.</summary>
    public IEnumerable<(bool InsideThink, string Text)> Process(string text)
    {
        // State carries across calls, so one parser serves exactly one stream.
        _buffer += text;
        while (_buffer.Length > 0)
        {
            if (_insideThink)
            {
                var closeIdx = _buffer.IndexOf(ThinkCloseTag, StringComparison.Ordinal);
                if (closeIdx >= 0)
                {
                    if (closeIdx > 0)
                        yield return (true, _buffer[..closeIdx]);
                    _buffer = _buffer[(closeIdx + ThinkCloseTag.Length)..];
                    _insideThink = false;
                    // The rest of the buffer may hold another open tag, so scanning resumes in
                    // answer mode.
                    continue;
                }
                // Example: "abc</th" yields 3; "abc" is emitted and "</th" is held for the next
                // delta.
                var safeLen = GetSafeLength(_buffer, ThinkCloseTag);
                if (safeLen <= 0)
                    break;
                yield return (true, _buffer[..safeLen]);
                _buffer = _buffer[safeLen..];
                // No full tag is buffered, so nothing more can be decided until more text arrives.
                break;
            }
            var openIdx = _buffer.IndexOf(ThinkOpenTag, StringComparison.Ordinal);
            if (openIdx >= 0)
            {
                if (openIdx > 0)
                    yield return (false, _buffer[..openIdx]);
                _buffer = _buffer[(openIdx + ThinkOpenTag.Length)..];
                // The loop re-enters in thinking mode on the remainder.
                _insideThink = true;
            }
            else
            {
                var safeLen = GetSafeLength(_buffer, ThinkOpenTag);
                if (safeLen <= 0)
                    break;
                yield return (false, _buffer[..safeLen]);
                _buffer = _buffer[safeLen..];
                break;
            }
        }
    }

    /// <summary>Release whatever is still buffered (trailing text without a closing tag).</summary>
    public IEnumerable<(bool InsideThink, string Text)> Flush()
    {
        if (_buffer.Length > 0)
        {
            // A held partial tag comes out as plain text in the current state.
            yield return (_insideThink, _buffer);
            _buffer = "";
        }
    }

    /// <summary>How much of <paramref name="text"/> can be emitted without risking the tail being a partial tag.</summary>
    private static int GetSafeLength(string text, string tag)
    {
        // Only tails shorter than the tag can be partial, because IndexOf already caught a full
        // one. Example: "hello<th" against "<think>" matches at i=3 and gives 5.
        var maxCheck = Math.Min(tag.Length - 1, text.Length);
        for (var i = maxCheck; i >= 1; i--)
        {
            if (tag.StartsWith(text[^i..], StringComparison.Ordinal))
                return text.Length - i;
        }
        return text.Length;
    }
}
