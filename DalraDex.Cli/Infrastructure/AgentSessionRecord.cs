using System.Text;
using System.Text.Json;
using MelnoTro.Host.Session;
using Microsoft.Extensions.AI;

namespace DalraDex.Cli.Infrastructure;

/// <summary>
/// Durable per-turn record of the in-process IronHive agent.
///
/// This is an independent transcript append after each turn. Writes go through
/// <c>ISessionManager</c>. Session CREATION is the handler's job; this type only appends the
/// turn that completed.
/// </summary>
internal static class AgentSessionRecord
{
    /// <summary>The store directory for a host whose working directory is at
    /// <paramref name="hostWorkingPath"/> — the <c>agent/</c> directory beside it — OR null when
    /// the host is chat-only (no directory). Null disables durable recording: it MUST NOT fall
    /// back to the current directory, since a persisted session pins its working directory for
    /// life into the shared store, so a chat-only run recorded under a source checkout CWD would
    /// poison every later <c>--resume</c>.</summary>
    public static string? StoreDirectory(string? hostWorkingPath)
    {
        if (string.IsNullOrWhiteSpace(hostWorkingPath))
            return null;

        var parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(hostWorkingPath));
        if (parent is null || parent.Length == 0)
            return null;

        return Path.Combine(parent, "agent");
    }

    /// <summary>
    /// The messages the host appended for the turn <paramref name="userText"/> started: the
    /// CONTIGUOUS messages at the END of the host's visible history, beginning at the LAST
    /// user-role message whose text equals <paramref name="userText"/> — or the empty list when
    /// no user message matches. The match is text-EQUALITY (deliberate to reject substring
    /// collisions like "run" vs "run-final"), so a turn that FAILED before its user message
    /// persisted leaves <paramref name="userText"/> equal to a PRIOR turn's user message still
    /// in the history — and the search would then return that earlier turn's user + assistant
    /// tail.
    /// </summary>
    public static IReadOnlyList<ChatMessage> TurnMessages(IReadOnlyList<ChatMessage> history, string userText)
    {
        for (var i = history.Count - 1; i >= 0; i--)
        {
            if (history[i].Role == ChatRole.User
                && string.Equals(history[i].Text, userText, StringComparison.Ordinal))
                return history.Skip(i).ToList();
        }
        return Array.Empty<ChatMessage>();
    }

    /// <summary>
    /// Convert each settled message to its transcript form and append it through
    /// <paramref name="sessions"/>. Runs once per turn, AFTER the stream is drained — never
    /// inside the turn, so a failed append cannot truncate the turn's NDJSON output.
    /// </summary>
    public static async Task AppendAsync(
        ISessionManager sessions,
        Session session,
        IEnumerable<ChatMessage> messages,
        CancellationToken cancellationToken)
    {
        foreach (var message in messages)
        {
            if (message.Role == ChatRole.User)
            {
                // ChatMessage.Text yields "" for non-text content, so this stays the POSITIVE
                // text gate: an empty user row would corrupt the transcript.
                var userText = message.Text;
                if (!string.IsNullOrEmpty(userText))
                    await sessions.SaveUserMessageAsync(session, userText, cancellationToken);
                continue;
            }

            if (message.Role == ChatRole.Assistant)
            {
                var text = new StringBuilder();
                async Task FlushTextAsync()
                {
                    if (text.Length == 0)
                        return;
                    await sessions.SaveAssistantMessageAsync(session, text.ToString(), cancellationToken);
                    text.Clear();
                }

                foreach (var content in message.Contents)
                {
                    if (content is TextContent textContent)
                    {
                        text.Append(textContent.Text);
                        continue;
                    }
                    if (content is FunctionCallContent call)
                    {
                        await FlushTextAsync();
                        await sessions.SaveToolUseAsync(
                            session,
                            call.Name,
                            call.Arguments as object ?? new Dictionary<string, object?>(),
                            call.CallId,
                            cancellationToken);
                    }
                }
                await FlushTextAsync();
                continue;
            }

            if (message.Role == ChatRole.Tool)
            {
                foreach (var result in message.Contents.OfType<FunctionResultContent>())
                    await sessions.SaveToolResultAsync(
                        session, result.CallId, ResultText(result.Result), false, cancellationToken);
            }
        }
    }

    private static string ResultText(object? result) => result switch
    {
        null => "",
        string text => text,
        TextContent textContent => textContent.Text,
        IEnumerable<AIContent> contents => string.Concat(contents.OfType<TextContent>().Select(c => c.Text)),
        JsonElement json when json.ValueKind != JsonValueKind.String => json.GetRawText(),
        JsonElement json => json.GetString() ?? "",
        // Object-built results keep a machine-readable transcript instead of C#'s ToString() type name
        _ => JsonSerializer.Serialize(result)
    };
}
