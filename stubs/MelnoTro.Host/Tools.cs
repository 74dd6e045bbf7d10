// A small replacement of the MelnoTro.Host package, which no registry here serves.
using System.Collections.Concurrent;
using MelnoTro.Host.Protocol;

namespace MelnoTro.Host.Tools;

/// <summary>Human approval over the chat stream: a tool call asks with a <see cref="HitlRequestEvent"/> and waits
/// (within the window) for the <see cref="HitlResponseRequest"/> that names its id.</summary>
public sealed class HitlBridge(TimeSpan window, Func<string, string, string>? eventFormat = null)
{
    private readonly ConcurrentDictionary<string, TaskCompletionSource<HitlResponseRequest>> _pending = new();
    private Func<ServerEvent, CancellationToken, Task>? _sink;

    /// <summary>Where the requests are sent (the session's event stream).</summary>
    public void SetSink(Func<ServerEvent, CancellationToken, Task> sink) => _sink = sink;

    /// <summary>Asks the person; null when nobody can be asked or no answer came within the window.</summary>
    public async Task<HitlResponseRequest?> AskAsync(string action, string target, CancellationToken ct)
    {
        if (_sink is null)
            return null;
        var id = $"hitl_{Guid.NewGuid():N}";
        var answer = new TaskCompletionSource<HitlResponseRequest>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = answer;
        try
        {
            await _sink(new HitlRequestEvent(id, action, target, eventFormat?.Invoke(action, target) ?? $"{action}: {target}"), ct);
            return await answer.Task.WaitAsync(window, ct);
        }
        catch (TimeoutException)
        {
            return null;
        }
        finally
        {
            _pending.TryRemove(id, out _);
        }
    }

    /// <summary>Hands an answer to the call waiting for it (the only one waiting when the answer names none).</summary>
    public bool Answer(HitlResponseRequest response)
    {
        var id = response.RequestId ?? (_pending.Count == 1 ? _pending.Keys.First() : null);
        return id is not null && _pending.TryGetValue(id, out var waiting) && waiting.TrySetResult(response);
    }
}
