using System.Globalization;
using System.Text.RegularExpressions;

namespace DalraDex.Agent.Routing;

/// <summary>
/// Heuristics deciding whether a turn that produced no useful result is resent with a system note.
/// Every check reads only the user's request segment, never the runtime headers or trigger framing.
/// </summary>
public static class UnproductiveTaskRetry
{
    /// <summary>
    /// Only these successes count as writing the file. Other tools, CopyFile included, do not
    /// cancel a write retry.
    /// </summary>
    private static readonly HashSet<string> WriteToolNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "WriteFile",
        "EditFile"
    };

    /// <summary>
    /// ASCII markers match whole words and Korean markers match as substrings; see MatchesMarker.
    /// </summary>
    private static readonly string[] WriteIntentMarkers =
    [
        "작성", "만들어", "만들어줘", "생성",
        "write", "save", "create", "generate"
    ];

    /// <summary>
    /// Plain substring match for every marker, so "memorize" also matches "memorized".
    /// </summary>
    private static readonly string[] MemorizeStoreMarkers =
    [
        "기억", "기록", "저장", "메모라이즈", "memorize"
    ];

    /// <summary>
    /// Substring match: any of these, even inside another word ("list" in "listen"), turns a store
    /// request into a retrieval.
    /// </summary>
    private static readonly string[] RetrieveExclusionMarkers =
    [
        "알려", "찾아", "검색", "보여",
        "뭐", "무엇", "what", "find", "search", "show", "list"
    ];

    /// <summary>
    /// Headings that make a message a template-rendered trigger rather than plain
    /// conversation.
    /// </summary>
    private static readonly string[] TriggerContextHeadings =
    [
        "## File Changes Detected",
        "## Scheduled Task",
        "## Manual Trigger",
        "## Inbound Message"
    ];

    /// <summary>
    /// A file target is a name with an extension of one to six characters starting with a letter,
    /// the word file or files, or 파일. "report.md" matches; "v1.2" does not.
    /// </summary>
    private static readonly Regex FileTargetPattern = new(
        @"[\p{L}\p{N}_\-]\.[A-Za-z][A-Za-z0-9]{0,5}\b|\bfiles?\b|파일",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Returns the text of the user's own request, separated from the runtime context (paths, time)
    /// and from any trigger-template framing that precedes it.
    ///
    /// For a plain conversation the whole body is the request. For a trigger turn, the request
    /// is only what follows the template's "## Message content" heading; a trigger without that
    /// heading yields an empty request, so the trigger's own text is not counted as the user
    /// asking the agent to write a file.
    /// </summary>
    public static string ExtractUserRequestSegment(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return string.Empty;
        }

        // Split on '\n' only. Comparisons trim each line's '\r', so CRLF input works, but the
        // returned text keeps its '\r' characters.
        var lines = message.Split('\n');

        // Skip the runtime-context header lines at the top ([WorkingPath], [Selected], [Now], and
        // the blank line that separates them from the body).
        var bodyStart = 0;
        while (bodyStart < lines.Length)
        {
            var trimmedLine = lines[bodyStart].TrimEnd('\r');
            if (!trimmedLine.StartsWith("[WorkingPath: ", StringComparison.Ordinal)
                && !trimmedLine.StartsWith("[Selected: ", StringComparison.Ordinal)
                && !trimmedLine.StartsWith("[Now: ", StringComparison.Ordinal)
                && !(bodyStart > 0 && trimmedLine.Length == 0))
            {
                break;
            }

            bodyStart++;
        }

        // Detect a trigger template and locate the user-authored content that follows
        // the last "## Message content" heading.
        const string InboundMessageContentHeading = "## Message content";
        var isTriggerMessage = false;
        var userContentStart = -1;
        for (var lineIndex = bodyStart; lineIndex < lines.Length; lineIndex++)
        {
            var trimmedLine = lines[lineIndex].TrimEnd('\r');
            // Headings must equal the whole line. Leading or trailing spaces prevent a match.
            if (!isTriggerMessage && Array.IndexOf(TriggerContextHeadings, trimmedLine) >= 0)
            {
                isTriggerMessage = true;
            }

            // Every occurrence moves the start, so the last heading wins, even one that comes
            // before the trigger heading.
            if (trimmedLine == InboundMessageContentHeading)
            {
                userContentStart = lineIndex + 1;
            }
        }

        // A heading on the last line gives an empty slice, not an error. Outside trigger turns the
        // "Message content" heading is ignored.
        return isTriggerMessage
            ? userContentStart < 0
                ? string.Empty
                : string.Join('\n', lines[userContentStart..])
            : string.Join('\n', lines[bodyStart..]);
    }

    public static bool IsWriteRequest(string? userMessage)
    {
        if (string.IsNullOrWhiteSpace(userMessage))
        {
            return false;
        }

        // Invariant lowering keeps culture-specific casing out of ASCII matches. Korean has no
        // case and passes through.
        var loweredMessage = userMessage.ToLower(CultureInfo.InvariantCulture);

        foreach (var marker in WriteIntentMarkers)
        {
            if (MatchesMarker(loweredMessage, marker))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Matches a lower-cased message against an intent marker. ASCII markers honor word boundaries
    /// so "saved"/"saving" do not count as the word "save". Non-ASCII markers (Korean) keep
    /// substring semantics, since particles attach directly to the word there.
    /// </summary>
    private static bool MatchesMarker(string lowerMessage, string marker)
    {
        var markerIsAscii = true;

        foreach (var character in marker)
        {
            // One character at or above 0x80 switches the whole marker to substring matching.
            if (character >= 0x80)
            {
                markerIsAscii = false;
                break;
            }
        }

        if (!markerIsAscii)
        {
            return lowerMessage.Contains(marker, StringComparison.Ordinal);
        }

        // On lowered text "save" matches "save it" and "save." but not "saved".
        return Regex.IsMatch(lowerMessage, $@"\b{Regex.Escape(marker)}\b");
    }

    public static bool HasFileTarget(string? requestSegment)
    {
        return !string.IsNullOrWhiteSpace(requestSegment) && FileTargetPattern.IsMatch(requestSegment);
    }

    public static bool IsMemorizeStoreRequest(string? userMessage)
    {
        if (string.IsNullOrWhiteSpace(userMessage))
        {
            return false;
        }

        var loweredMessage = userMessage.ToLower(CultureInfo.InvariantCulture);
        var hasStoreMarker = false;

        foreach (var storeMarker in MemorizeStoreMarkers)
        {
            if (loweredMessage.Contains(storeMarker, StringComparison.Ordinal))
            {
                hasStoreMarker = true;
                break;
            }
        }

        if (!hasStoreMarker)
        {
            return false;
        }

        foreach (var retrieveMarker in RetrieveExclusionMarkers)
        {
            if (loweredMessage.Contains(retrieveMarker, StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    public static bool ShouldRetry(string? userMessage, int textDeltaCount, IEnumerable<string> successfulToolNames)
    {
        // Materialised once because the names are read twice, by Count and by the loop.
        var toolNames = successfulToolNames as ICollection<string> ?? successfulToolNames.ToList();
        var anyToolSucceeded = toolNames.Count > 0;

        // Text with no tool success counts as an answer. Text alongside a successful tool still
        // allows a retry, e.g. a promise to write plus only a ReadFile.
        if (textDeltaCount > 0 && !anyToolSucceeded)
        {
            return false;
        }

        var requestSegment = ExtractUserRequestSegment(userMessage ?? string.Empty);

        // Checked before write intent because a memorize request can also contain write words such
        // as "save".
        if (IsMemorizeStoreRequest(requestSegment))
        {
            return false;
        }

        if (!IsWriteRequest(requestSegment))
        {
            return false;
        }

        if (!HasFileTarget(requestSegment))
        {
            return false;
        }

        // A successful WriteFile or EditFile means the file was written, so no retry.
        foreach (var toolName in toolNames)
        {
            if (WriteToolNames.Contains(toolName))
            {
                return false;
            }
        }

        return true;
    }

    public static bool ShouldRetryUnanswered(string? userMessage, int textDeltaCount)
    {
        // Any streamed text counts as an answer, whatever the tools did.
        if (textDeltaCount > 0)
        {
            return false;
        }

        var requestSegment = ExtractUserRequestSegment(userMessage ?? string.Empty);

        if (IsMemorizeStoreRequest(requestSegment))
        {
            return false;
        }

        // Write requests belong to ShouldRetry, so this check and ShouldRetry never both hold for
        // one message.
        if (IsWriteRequest(requestSegment))
        {
            return false;
        }

        // An empty segment, such as a trigger with no message content, is not retried here.
        return !string.IsNullOrWhiteSpace(requestSegment);
    }

    public static string BuildUnansweredRetryMessage(string originalContent)
    {
        return $"{originalContent}\n\n[System note] The previous attempt ended without answering. Answer the question now in plain text, using what the tools returned.";
    }

    /// <summary>
    /// True when a scheduled / trigger turn took actions but emitted no text. A turn whose
    /// request segment is empty always qualifies; otherwise only a write request that is not
    /// a memorize request does.
    /// </summary>
    public static bool ShouldRetryTriggerStalled(string? userMessage, int textDeltaCount, int toolEndCount)
    {
        if (textDeltaCount > 0)
        {
            return false;
        }

        // With no finished tool calls there is nothing to report.
        if (toolEndCount == 0)
        {
            return false;
        }

        var requestSegment = ExtractUserRequestSegment(userMessage ?? string.Empty);

        // A trigger with no user content that ran tools silently is always retried.
        if (string.IsNullOrWhiteSpace(requestSegment))
        {
            return true;
        }

        return IsWriteRequest(requestSegment) && !IsMemorizeStoreRequest(requestSegment);
    }

    public static string BuildTriggerStalledRetryMessage(string originalContent)
    {
        // The note does not repeat the original message, unlike the other two builders.
        return "[System note] You took actions but didn't report the outcome. Summarize what you did.";
    }

    public static string BuildRetryMessage(string originalContent)
    {
        return $"{originalContent}\n\n[System note] The previous attempt ended without saving the file. Complete the task now: call WriteFile with the full file content.";
    }
}
