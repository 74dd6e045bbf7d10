using System.Net.Http.Json;
using System.Text.Json;
using DalraDex.Agent.Config;
using DalraDex.Agent.Server;
using DalraDex.Wire;

namespace DalraDex.Cli.Infrastructure;

/// <summary>
/// Asks the host to keep a restore point of a file before a tool changes it
/// (<c>POST /api/agent/{session}/versions/snapshot</c> with the file's full path and the tool).
/// </summary>
public sealed class HostPreEditSnapshot(string hostUrl, string sessionId, HttpMessageHandler? handler, Action<string> log) : IPreEditSnapshot
{
    /// <summary>
    /// When this timeout fires it surfaces as TaskCanceledException while the caller's token is
    /// still live, and the filter below catches it.
    /// </summary>
    private readonly HttpClient _http = new(HostAuth.Handler(hostUrl, handler)) { Timeout = TimeSpan.FromSeconds(30) };

    public async Task<SnapshotAnswer> BeforeChangeAsync(string fullPath, string tool, CancellationToken ct)
    {
        // A creation has nothing to keep, whatever the host answers; the host notes the file as one the turn created.
        var creating = !File.Exists(fullPath);
        try
        {
            using var response = await _http.PostAsJsonAsync(AgentHostWire.SnapshotUrl(hostUrl, sessionId), new { path = fullPath, tool }, ct);
            // The body is parsed even on an error status so the host's reason can be reported; a
            // non-JSON body ends in the JsonException branch.
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            var saved = doc.RootElement.TryGetProperty("saved", out var s) && s.ValueKind == JsonValueKind.True;
            var reason = doc.RootElement.TryGetProperty("reason", out var r) ? r.GetString() : null;
            // For a new file an error status is not a failure: unsaved simply means NotNeeded.
            if (response.IsSuccessStatusCode || creating)
                return saved ? SnapshotAnswer.Saved : SnapshotAnswer.NotNeeded;
            log($"[dalradex:WARN] pre-edit snapshot refused ({(int)response.StatusCode}): {reason}");
            return SnapshotAnswer.Failed(reason ?? $"The host could not keep a copy of the file (HTTP {(int)response.StatusCode}).");
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            log($"[dalradex:WARN] pre-edit snapshot failed: {ex.GetType().Name}: {ex.Message}");
            // For an existing file a failed snapshot blocks the change.
            return creating ? SnapshotAnswer.NotNeeded : SnapshotAnswer.Failed("A copy of the file could not be kept before the change, so the change was not made.");
        }
    }
}
