// A small replacement of the MelnoTro.Host package, which no registry here serves.
using System.Text.Json;

namespace MelnoTro.Host.Session;

/// <summary>A session's transcript: one JSON line per entry in <c>&lt;store&gt;/sessions/&lt;id&gt;.jsonl</c>.</summary>
public sealed record Session(string Id, string Path);

public interface ISessionManager
{
    Task<Session> CreateOrOpenAsync(string id, CancellationToken cancellationToken = default);
    Task SaveUserMessageAsync(Session session, string text, CancellationToken cancellationToken = default);
    Task SaveAssistantMessageAsync(Session session, string text, CancellationToken cancellationToken = default);
    Task SaveToolUseAsync(Session session, string name, object arguments, string callId, CancellationToken cancellationToken = default);
    Task SaveToolResultAsync(Session session, string callId, string text, bool isError, CancellationToken cancellationToken = default);
}

public sealed class SessionManager(string storeDirectory) : ISessionManager
{
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public Task<Session> CreateOrOpenAsync(string id, CancellationToken cancellationToken = default)
    {
        var dir = System.IO.Path.Combine(storeDirectory, "sessions");
        Directory.CreateDirectory(dir);
        return Task.FromResult(new Session(id, System.IO.Path.Combine(dir, id + ".jsonl")));
    }

    public Task SaveUserMessageAsync(Session session, string text, CancellationToken cancellationToken = default)
        => AppendAsync(session, new { kind = "user", text }, cancellationToken);

    public Task SaveAssistantMessageAsync(Session session, string text, CancellationToken cancellationToken = default)
        => AppendAsync(session, new { kind = "assistant", text }, cancellationToken);

    public Task SaveToolUseAsync(Session session, string name, object arguments, string callId, CancellationToken cancellationToken = default)
        => AppendAsync(session, new { kind = "tool_use", tool = name, input = arguments, callId }, cancellationToken);

    public Task SaveToolResultAsync(Session session, string callId, string text, bool isError, CancellationToken cancellationToken = default)
        => AppendAsync(session, new { kind = "tool_result", callId, text, isError }, cancellationToken);

    private static async Task AppendAsync(Session session, object entry, CancellationToken cancellationToken)
    {
        var line = JsonSerializer.Serialize(new Dictionary<string, object?> { ["at"] = DateTimeOffset.UtcNow }
            .Concat(JsonSerializer.SerializeToElement(entry).EnumerateObject().Select(p => KeyValuePair.Create(p.Name, (object?)p.Value)))
            .ToDictionary());
        await Gate.WaitAsync(cancellationToken);
        try { await File.AppendAllTextAsync(session.Path, line + "\n", cancellationToken); }
        finally { Gate.Release(); }
    }
}
