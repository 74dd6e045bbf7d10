using DalraDex.Agent.Permissions;
using IronHive.Agent.Invocation;
using Microsoft.Extensions.AI;
using System.Text.Json;

namespace DalraDex.Agent.Server;

/// <summary>
/// Records a <c>hand_off</c> the moment it is granted, so the run itself can say what was
/// handed up.
///
/// Every gate — the user's consent included — runs inside <c>next</c>, so a request that
/// did not go through leaves nothing behind. When <c>next</c> throws, there is no success
/// to observe and nothing is recorded.
/// </summary>
public sealed class HandedFilesRecorder : IToolInvocationMiddleware
{
    public const string ToolName = "hand_off";

    private readonly RunHandedFiles _handed;
    /// <summary>
    /// Read each time a grant is recorded, so the folder in effect at that moment is used.
    /// </summary>
    private readonly Func<string?> _folder;

    public HandedFilesRecorder(RunHandedFiles handed, Func<string?> folder)
    {
        _handed = handed;
        _folder = folder;
    }

    public async ValueTask<object?> InvokeAsync(
        FunctionInvocationContext context,
        ToolInvocationNext next,
        CancellationToken cancellationToken)
    {
        var result = await next(context, cancellationToken);

        // The tool name is matched exactly, case included. An empty or missing path records
        // nothing, even when the grant succeeded.
        if (string.Equals(context.Function.Name, ToolName, StringComparison.Ordinal)
            && context.Arguments.TryGetValue("path", out var recorded)
            && recorded?.ToString() is { Length: > 0 } path
            && Outcome(result) is { Success: true } granted)
        {
            // A relative path is resolved against this run's folder, not the process
            // working directory.
            _handed.Add(Resolve(path, _folder()), granted.HandedTo);
        }

        return result;
    }

    /// <summary>
    /// The path a grant is recorded under, resolved against the run's leading folder when it
    /// is relative.
    /// </summary>
    internal static string Resolve(string path, string? folder)
        => folder is { Length: > 0 } && !Path.IsPathRooted(path.Trim())
            ? Path.Combine(folder, path.Trim())
            : path;

    /// <summary>
    /// Whether a tool result — whatever shape the client returns it in — states a granted
    /// hand-off. The first reading that yields one wins.
    /// </summary>
    internal static (bool Success, string? HandedTo)? Outcome(object? result)
    {
        foreach (var text in Texts(result))
        {
            try
            {
                // Text that is not JSON is skipped, and the next text is tried.
                using var document = JsonDocument.Parse(text);
                if (Read(document.RootElement) is { } outcome)
                {
                    return outcome;
                }
            }
            catch (JsonException)
            {
            }
        }

        // Reached only when no text reading yields an outcome; a raw envelope element is then
        // unwrapped.
        return result is JsonElement element ? Envelope(element) : null;
    }

    /// <summary>
    /// The transport's own result envelope — `CallToolResult` (`content` / `structuredContent`
    /// / `isError`) — unwrapped to the tool's JSON. An error envelope reads as a failure, so a
    /// refused call records nothing.
    /// </summary>
    private static (bool Success, string? HandedTo)? Envelope(JsonElement envelope)
    {
        if (envelope.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // An error flag overrides any success the envelope also carries.
        if (envelope.TryGetProperty("isError", out var error) && error.ValueKind == JsonValueKind.True)
        {
            return (false, null);
        }

        // Structured content is preferred, then the envelope read as the tool's own object, then
        // its text blocks.
        if (envelope.TryGetProperty("structuredContent", out var structured)
            && Read(structured) is { } fromStructured)
        {
            return fromStructured;
        }

        if (Read(envelope) is { } outcome)
        {
            return outcome;
        }

        // A result can carry more than one text block; the first block that states an
        // outcome wins.
        if (!envelope.TryGetProperty("content", out var content)
            || content.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        foreach (var block in content.EnumerateArray())
        {
            if (block.TryGetProperty("text", out var text)
                && text.ValueKind == JsonValueKind.String
                && Outcome(text.GetString()) is { } read)
            {
                return read;
            }
        }

        return null;
    }

    private static (bool Success, string? HandedTo)? Read(JsonElement element)
    {
        // Success must be a JSON boolean; a string such as "true" gives no outcome.
        if (element.ValueKind != JsonValueKind.Object
            || !TryGet(element, "success", out var success)
            || success.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            return null;
        }

        // A missing or non-string handedTo still lets the grant be recorded, with a null target.
        var handedTo = TryGet(element, "handedTo", out var named) && named.ValueKind == JsonValueKind.String
            ? named.GetString()
            : null;

        return (success.ValueKind == JsonValueKind.True, handedTo);
    }

    private static bool TryGet(JsonElement element, string name, out JsonElement value)
    {
        foreach (var property in element.EnumerateObject())
        {
            // Names match without regard to case, and the first matching property wins.
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }

        value = default;
        return false;
    }

    private static IEnumerable<string> Texts(object? result) => result switch
    {
        string text => [text],
        TextContent content => [content.Text],
        IEnumerable<AIContent> contents => contents.OfType<TextContent>().Select(c => c.Text),
        _ => [],
    };
}
