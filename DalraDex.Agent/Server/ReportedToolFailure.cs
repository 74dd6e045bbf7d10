using System.Text.Json;

namespace DalraDex.Agent.Server;

/// <summary>
/// The text forms a reported tool failure takes in the agent stream —
/// "Tool '{tool}' failed: {reason}". One definition for the producers and the
/// classifier so the two can't drift apart; <see cref="IsModelText"/> lets
/// display consumers tell this in-band signal from model prose.
/// </summary>
public static class ReportedToolFailure
{
    private const string Lead = "Tool '";
    private const string Failed = "' failed: ";
    private const string CallFailed = "' call failed";

    /// <summary>"Tool '{tool}' failed: {reason}" — the reported-failure signal.</summary>
    public static string ForModel(string tool, string reason) => Lead + tool + Failed + reason;

    /// <summary>"Tool '{tool}' call failed: {error}" — the model-recovery nudge.</summary>
    public static string CallFailedForModel(string tool, string error) =>
        $"{Lead}{tool}{CallFailed}: {error} Please verify all required parameters are provided and call the tool again.";

    /// <summary>True when text looks like a tool-failure signal rather than model prose.</summary>
    public static bool IsModelText(string text)
    {
        if (!text.StartsWith(Lead, StringComparison.Ordinal))
            return false;
        // The search starts after the lead, so the first quote after it ends the tool name; a
        // quote right at index 6 means an empty name, which is not a signal.
        var closeQuote = text.IndexOf('\'', Lead.Length);
        return closeQuote > Lead.Length && (
            string.CompareOrdinal(text, closeQuote, Failed, 0, Failed.Length) == 0 ||
            string.CompareOrdinal(text, closeQuote, CallFailed, 0, CallFailed.Length) == 0);
    }

    /// <summary>
    /// The raw failure detail a tool result signals, or null if it doesn't, so
    /// a retried call can tell a repeat failure from a different one. Matches
    /// a plain response's error text, an MCP result's isError text, and the
    /// {success:false} JSON envelope's error text.
    /// </summary>
    public static string? FailureKey(object? result)
    {
        // A JSON string element is unwrapped so it is keyed exactly like plain text.
        if (result is JsonElement json && json.ValueKind == JsonValueKind.String)
            result = json.GetString();
        if (result is string text)
            return FailureKeyOfText(text);
        if (!TryReadMcpError(result, out var mcpText))
            return null;
        // MCP error text that is itself a {success:false} envelope is keyed by its error field;
        // any other error text is the key as a whole.
        return TryRead(mcpText, out var reason) ? reason : mcpText;
    }

    /// <summary>
    /// The detail encoded inside a model-text failure signal (the
    /// "Tool '{tool}' failed: {reason}" form and its "call failed" sibling),
    /// or null when it isn't one.
    /// </summary>
    private static string? FailureKeyOfText(string text)
    {
        // Text opening with "Error" in any case is keyed whole, before the two signal forms are
        // tried.
        if (text.StartsWith("Error", StringComparison.OrdinalIgnoreCase))
            return text;
        if (!IsModelText(text))
            return null;
        // IsModelText already proved this quote sits past the lead and one of the two suffixes
        // follows it.
        var closeQuote = text.IndexOf('\'', Lead.Length);
        if (string.CompareOrdinal(text, closeQuote, Failed, 0, Failed.Length) == 0)
            return text[(closeQuote + Failed.Length)..];
        // The call-failed form has ": " before the error. Example: "Tool 'x' call failed: boom
        // Please verify…" gives "boom Please verify…" here, then "boom" below.
        var detail = text[(closeQuote + CallFailed.Length)..].TrimStart(':', ' ');
        // The last occurrence is cut, which is the nudge CallFailedForModel appends, so the key
        // matches the raw error across retries.
        var recoveryNudge = detail.LastIndexOf(
            " Please verify all required parameters", StringComparison.Ordinal);
        return recoveryNudge >= 0 ? detail[..recoveryNudge] : detail;
    }

    /// <summary>The error text of an MCP tool result's JSON shape when its isError flag is set.</summary>
    public static bool TryReadMcpError(object? result, out string errorText)
    {
        if (result is not JsonElement json ||
            json.ValueKind != JsonValueKind.Object ||
            !json.TryGetProperty("isError", out var isError) ||
            isError.ValueKind != JsonValueKind.True)
        {
            errorText = string.Empty;
            return false;
        }

        if (json.TryGetProperty("content", out var content)
            && content.ValueKind == JsonValueKind.Array
            && content.GetArrayLength() > 0)
        {
            var first = content[0];
            if (first.TryGetProperty("text", out var text) && text.ValueKind == JsonValueKind.String)
            {
                errorText = text.GetString() ?? string.Empty;
                return true;
            }
        }

        // A set isError with no readable first text block still counts as a failure, under a fixed
        // placeholder key.
        errorText = "unknown tool error";
        return true;
    }

    /// <summary>
    /// The error text a {success:false,...} envelope reports, or the whole
    /// text when it carries none. True when the text is such an envelope.
    /// </summary>
    public static bool TryRead(string text, out string reason)
    {
        reason = string.Empty;
        // This cheap check keeps non-object text away from the parser, and the length test makes
        // text[0] safe on empty input.
        if (text.Length < 2 || text[0] != '{')
            return false;
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            var success = default(JsonElement);
            var error = default(JsonElement);
            var hasSuccess = false;
            var hasError = false;
            // Names match in any case, so "Success" counts. If a name repeats, its last value
            // wins.
            foreach (var property in root.EnumerateObject())
            {
                if (string.Equals(property.Name, "success", StringComparison.OrdinalIgnoreCase))
                    (success, hasSuccess) = (property.Value, true);
                else if (string.Equals(property.Name, "error", StringComparison.OrdinalIgnoreCase))
                    (error, hasError) = (property.Value, true);
            }
            // Only a JSON false counts; the string "false", 0 or null do not.
            if (!hasSuccess || success.ValueKind != JsonValueKind.False)
                return false;
            // A missing, non-string or blank error falls back to the whole text, so the reason is
            // never empty.
            reason = hasError &&
                     error.ValueKind == JsonValueKind.String &&
                     !string.IsNullOrWhiteSpace(error.GetString())
                ? error.GetString()!
                : text;
            return true;
        }
        catch (JsonException)
        {
            // Malformed JSON is simply not an envelope.
            return false;
        }
    }
}
