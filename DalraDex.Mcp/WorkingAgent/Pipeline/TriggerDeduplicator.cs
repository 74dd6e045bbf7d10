using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace DalraDex.Mcp.WorkingAgent.Pipeline;

/// <summary>
/// Dedups triggered evaluations so a single user save doesn't re-run the same rule
/// twice. Two layered guards:
///
/// <list type="bullet">
///   <item><b>Time debounce</b> — same <c>(agentId, path)</c> inside 500ms → skip. Catches the
///         typical Save As / atomic-rename / OneDrive sync-back echo of one user action.</item>
///   <item><b>Content hash dedup</b> — same rule + same SHA-256 of the file → skip. Only
///         relevant when there's actual file content (Update / Create / Overwrite). Catches
///         re-save-same-bytes patterns.</item>
/// </list>
/// The two guards are independent. Debounce is the cheap O(1) check that runs first.
///
/// Cleanup: a debounce entry is overwritten by the next non-debounced fire for the same key.
/// No background timer.
/// </summary>
public sealed partial class TriggerDeduplicator
{
    /// <summary>Default debounce window (500ms); callers may pass their own window per call.</summary>
    public static readonly TimeSpan DefaultDebounceWindow = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Holds one entry per (agentId, path) ever accepted. Entries are overwritten but never
    /// removed, so the map grows with the number of distinct keys.
    /// </summary>
    private readonly ConcurrentDictionary<DebounceKey, DateTimeOffset> _lastFire = new();
    private readonly ILogger<TriggerDeduplicator>? _logger;

    public TriggerDeduplicator(ILogger<TriggerDeduplicator>? logger = null)
    {
        _logger = logger;
    }

    /// <summary>Returns true if this <c>(agentId, path, now)</c> tuple falls within the debounce window
    /// of the most recent non-debounced fire and should be skipped. Returns false for the first fire
    /// and for subsequent fires after the window has elapsed.</summary>
    public bool ShouldSkipDebounce(string agentId, string path, DateTimeOffset now, TimeSpan? window = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(agentId);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        var key = new DebounceKey(agentId, path);
        var effectiveWindow = window ?? DefaultDebounceWindow;

        // Compare-and-swap loop. TryUpdate succeeds only while the stored time is still prev, so
        // when two fires pass the window at once, only one records itself and returns false. The
        // other loops, sees the new time and is skipped. Example: prev 0 ms, window 500 ms, two
        // fires at 600 ms: one returns false, the other sees a 0 ms gap and returns true.
        while (true)
        {
            if (_lastFire.TryGetValue(key, out var prev))
            {
                // Skipped fires never update the stored time, so the window counts from the last
                // accepted fire. With a 500 ms window, fires at 0, 400 and 800 ms are accepted,
                // skipped and accepted. A now earlier than prev gives a negative gap and is
                // skipped.
                if (now - prev < effectiveWindow)
                {
                    if (_logger is not null) LogDebounced(_logger, agentId, path, (int)(now - prev).TotalMilliseconds);
                    return true;
                }
                if (_lastFire.TryUpdate(key, now, prev)) return false;
            }
            else
            {
                // TryAdd fails when another thread added the key first; the loop then retries
                // through the update branch.
                if (_lastFire.TryAdd(key, now)) return false;
            }
        }
    }

    /// <summary>Computes SHA-256 of a file's bytes for hash-dedup purposes. Returns null if the file
    /// is missing or unreadable (caller decides what unreadable means — hash dedup just falls
    /// through to normal processing if we can't compute one).</summary>
    public static async Task<string?> ComputeFileHashAsync(string path, CancellationToken ct = default)
    {
        // A file removed between this check and the open raises FileNotFoundException, an
        // IOException, and also yields null.
        if (!File.Exists(path)) return null;
        try
        {
            await using var stream = File.OpenRead(path);
            var bytes = await SHA256.HashDataAsync(stream, ct);
            // Produces "sha256:" followed by 64 lowercase hex characters. This exact form is what
            // HasProcessedAsync compares against content_hash.
            return "sha256:" + Convert.ToHexString(bytes).ToLowerInvariant();
        }
        catch (IOException) { return null; }
    }

    /// <summary>Checks the per-folder SqlitePipelineLedger for a prior processing of this
    /// <c>(ruleId, contentHash)</c>. Returns true if the engine should skip.</summary>
    public static async Task<bool> IsAlreadyProcessedAsync(
        string folderPath, string ruleId, string contentHash,
        ILogger<SqlitePipelineLedger>? ledgerLogger = null, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folderPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(ruleId);
        ArgumentException.ThrowIfNullOrWhiteSpace(contentHash);

        // Opens and disposes a ledger for each check. It throws DirectoryNotFoundException when
        // the agent folder no longer exists.
        await using var ledger = new SqlitePipelineLedger(folderPath, ledgerLogger);
        return await ledger.HasProcessedAsync(ruleId, contentHash, ct);
    }

    [LoggerMessage(Level = LogLevel.Debug, Message = "RP-5 debounce: skipped (agent={AgentId}, path={Path}, sincePrevMs={SincePrevMs})")]
    private static partial void LogDebounced(ILogger logger, string agentId, string path, int sincePrevMs);

    private readonly record struct DebounceKey(string AgentId, string Path);
}
