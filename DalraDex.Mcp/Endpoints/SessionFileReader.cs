using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using static DesktopHost.Files.AtomicFile;

namespace DalraDex.Mcp.Endpoints;

// A channel/workspace pane's transcripts and per-session working-dir sidecars live in that channel's
// `sessions/` dir; transcripts are <sessionId>.jsonl so <sessionId>.meta.json is unambiguous. The meta records
// the session's own workingPath (verified end-to-end: originating chat → sidecar → folder view) plus an optional
// user-set `title` that overrides the first-message fallback.
internal static partial class SessionFileReader
{
    // Per-item skips: ONE unreadable session item (corrupt meta sidecar, transcript read error)
    // must never abort the whole scan and hide every other conversation in the pane. Each skip is logged
    // specifically rather than caught blanket.
    [LoggerMessage(Level = LogLevel.Warning, Message = "Session meta sidecar {Path} is unreadable — folder binding lost for this session (ISSUE-193).")]
    private static partial void LogSessionMetaUnreadable(ILogger logger, string path, Exception ex);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Session transcript {Path} could not be summarized — session omitted from the list (ISSUE-193).")]
    private static partial void LogSessionSummaryUnreadable(ILogger logger, string path, Exception ex);

    // `PropertyNameCaseInsensitive` is illegal with source-gen JSON; snake_case names already make
    // lookup case-insensitive. UnsafeRelaxedJsonEscaping: working_path holds '&' (the dir picker's "New folder"
    // path) and meta is an internal machine file (never served over HTTP), so &/</>/' must round-trip
    // raw, not as \u0026 etc.
    private static readonly JsonSerializerOptions TranscriptJsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };
    private static readonly JsonSerializerOptions MetaJsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    // The meta sidecar holds the session's working folder (workingPath) and its user-set title (optional).
    private sealed record SessionMeta(string? WorkingPath, string? Title = null);

    /// <summary>
    /// Throws rather than returning null, so every caller must either check IsPlainSessionId first
    /// or accept the exception.
    /// </summary>
    private static string MetaPath(string sessionsDir, string sessionId)
        => IsPlainSessionId(sessionId)
            ? Path.Combine(sessionsDir, sessionId + ".meta.json")
            : throw new ArgumentException("Session id must be a single file-name component.", nameof(sessionId));

    // A session id names files inside a sessions dir: one name component, no separators, no wildcards.
    private static bool IsPlainSessionId(string? sessionId)
        => !string.IsNullOrEmpty(sessionId)
            && sessionId != "." && sessionId != ".."
            && sessionId.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
            && sessionId.IndexOfAny(['/', '\\', '*', '?']) < 0;

    // Writes/updates the session's working folder, preserving any existing title so a folder retarget can't lose it.
    public static async Task WriteSessionMetaAsync(string sessionsDir, string sessionId, string workingPath, CancellationToken ct = default)
    {
        // MetaPath throws ArgumentException for an invalid id before anything is read or written.
        // The read passes no logger, so a corrupt sidecar is silently replaced with only the new
        // working path.
        var existingTitle = ParseSessionMeta(MetaPath(sessionsDir, sessionId))?.Title;
        await File.WriteAllTextAsync(MetaPath(sessionsDir, sessionId),
            JsonSerializer.Serialize(new SessionMeta(workingPath, existingTitle), MetaJsonOpts), ct);
    }

    // Sets/clears the session's title, preserving its working folder so a rename can't orphan the folder binding.
    public static async Task WriteSessionTitleAsync(string sessionsDir, string sessionId, string? title, CancellationToken ct = default)
    {
        var existingPath = ParseSessionMeta(MetaPath(sessionsDir, sessionId))?.WorkingPath;
        await File.WriteAllTextAsync(MetaPath(sessionsDir, sessionId),
            JsonSerializer.Serialize(new SessionMeta(existingPath, title), MetaJsonOpts), ct);
    }

    /// <summary>
    /// Unlike the write methods, an invalid id returns null here instead of throwing.
    /// </summary>
    public static string? ReadSessionMeta(string sessionsDir, string sessionId, ILogger? logger = null)
        => IsPlainSessionId(sessionId) ? ParseSessionMeta(MetaPath(sessionsDir, sessionId), logger)?.WorkingPath : null;

    public static string? ReadSessionTitle(string sessionsDir, string sessionId, ILogger? logger = null)
        => IsPlainSessionId(sessionId) ? ParseSessionMeta(MetaPath(sessionsDir, sessionId), logger)?.Title : null;

    // Empty = no non-blank lines (missing or whitespace-only file): a transcript a session.create opened but
    // no message body ever reached. ReadLinesShared* tolerates a live writer (DesktopHost.Files).
    public static bool IsTranscriptEmpty(string transcriptPath)
        => !ReadLinesSharedIfExists(transcriptPath).Any(l => !string.IsNullOrWhiteSpace(l));

    // Pure disk parse of a meta sidecar; null when absent/unreadable. Never throws.
    private static SessionMeta? ParseSessionMeta(string path, ILogger? logger = null)
    {
        try
        {
            // A missing file returns null without logging; only parse or IO failures reach the
            // log.
            var content = ReadAllTextSharedIfExists(path);
            if (content is null) return null;
            using var doc = JsonDocument.Parse(content);
            var root = doc.RootElement;
            // A missing or non-string value becomes null rather than failing the parse. A
            // non-object root makes TryGetProperty throw, which lands in the catch.
            var workingPath = root.TryGetProperty("working_path", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
            var title = root.TryGetProperty("title", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
            return new SessionMeta(workingPath, title);
        }
        catch (Exception ex)
        {
            // Genuinely unreadable (rare). channelFolderPath is the fallback, so a null return is safe — but this
            // folds into a channel-LEVEL snapshot list (GET /channels/sessions), so an unlogged swallow here was
            // the blank channel list. Log specifically; callers without a logger keep old behavior.
            if (logger != null)
                LogSessionMetaUnreadable(logger, path, ex);
            return null;
        }
    }

    // Same sessions-dir/.jsonl/.execlog filter as the Rust read_session_summaries_from_dir.
    public static IEnumerable<SessionSummaryDto> EnumerateSummaries(
        string sessionsDir, string channelId, string? channelFolderPath = null, ILogger? logger = null)
        => Directory.GetFiles(sessionsDir, "*.jsonl")
            .Where(f => !f.Contains(".execlog."))
            // `wa-` sessions are workspace-agent internals (the maintainer chat's first-message front door), not
            // userland conversations — keep them out of every pane's session list so the working session is the
            // only entry; the file + "wa-" dir prefix stay the hidden/preserved-on-reset path, untouched.
            .Where(f => !Path.GetFileName(f).StartsWith("wa-", StringComparison.OrdinalIgnoreCase))
            .Select(f => TryReadSummary(f, channelId, channelFolderPath, logger))
            .OfType<SessionSummaryDto>();

    // Streams a .jsonl transcript's visible chat turns in order — user/assistant only (tool/system/
    // tool_result rows are execution detail the live SessionLoaded path never rendered either, so excluding
    // them keeps the snapshot equal to what the user actually saw). Assistant entries carry the per-message
    // `model` the session.message sink stamps; old user-only transcripts were written without a non-null model
    // and yield no assistant rows. Missing file → nothing. IAsyncEnumerable so each caller materializes in its own
    // id space (RestFeatures assigns server session_item indexes; server/mod.rs renumbers to ss-N from the
    // provided order), and so the hydrated file IO is genuinely async (reads tolerate a live writer).
    public static async IAsyncEnumerable<HistoryMessageDto> ReadHistoryAsync(string transcriptPath)
    {
        await foreach (var line in ReadLinesSharedIfExistsAsync(transcriptPath, default))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            HistoryMessageDto? dto = null;
            try
            {
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;
                // Rows without entry_type are skipped; continue inside the try still leaves dto
                // null.
                if (!root.TryGetProperty("entry_type", out var typeProp)) continue;
                // GetString throws on a non-string entry_type, so such a row is skipped by the
                // catch.
                var et = typeProp.GetString();
                // A missing or JSON-null content becomes ""; a non-string content throws and the
                // line is skipped.
                var content = root.TryGetProperty("content", out var cProp) ? cProp.GetString() ?? "" : "";
                if (et == "user")
                    dto = new HistoryMessageDto("user", content, null);
                else if (et == "assistant")
                    dto = new HistoryMessageDto("assistant", content, ReadModel(root));
            }
            catch { /* skip malformed */ }
            // The yield sits outside the try because C# does not allow yield return inside a try
            // block that has a catch clause; dto carries the parsed row across that boundary.
            if (dto != null) yield return dto;
        }
    }

    // model: {provider, model_id} → HistoryModelDto; null when the entry carries no model stamp.
    private static HistoryModelDto? ReadModel(JsonElement root)
    {
        if (!root.TryGetProperty("model", out var m) || m.ValueKind != JsonValueKind.Object) return null;
        // A non-string provider makes GetString throw; that surfaces in ReadHistoryAsync's catch
        // and drops the whole line, not just the model.
        var provider = m.TryGetProperty("provider", out var pp) ? pp.GetString() : null;
        if (string.IsNullOrWhiteSpace(provider)) return null;
        var modelId = m.TryGetProperty("model_id", out var md) ? md.GetString() : null;
        // A blank model_id keeps the provider and yields a null ModelId.
        return new HistoryModelDto(provider, string.IsNullOrWhiteSpace(modelId) ? null : modelId);
    }

    // Direct-mode persistence: append one user/assistant entry the same way the sidecar does — one
    // TranscriptEntry JSON object per line (snake_case; assistant carries the session.message model as a
    // nested `model` object) — so a directly-driven session's transcript is byte-shape-identical to a
    // sidecar session's. Never called from the token-delta path (the assistant call-site passes the already
    // accumulated content — one append per message).
    public static async Task AppendEntryAsync(string path, string entryType, string content, HistoryModelDto? model = null)
    {
        // Key ORDER matches the Rust PiLocalDriver payload (entry_type, content, model) and stays static.
        var dict = new Dictionary<string, object?> { ["entry_type"] = entryType, ["content"] = content };
        // Dictionary keys are not renamed by PropertyNamingPolicy, so the keys are written as
        // given; the anonymous type's names are already snake_case. A null ModelId is still
        // written, as "model_id": null, which ReadModel reads back as null.
        if (model != null) dict["model"] = new { provider = model.Provider, model_id = model.ModelId };
        var line = JsonSerializer.Serialize(dict, TranscriptJsonOpts) + Environment.NewLine;
        // The whole line is encoded up front so it goes out in a single WriteAsync.
        var bytes = Encoding.UTF8.GetBytes(line);
        // Append creates the file if missing and always writes at the end. FileShare.ReadWrite
        // lets the shared readers and other appenders keep the file open while this write runs.
        await using var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite, 4096, useAsync: true);
        await fs.WriteAsync(bytes);
    }

    // Cross-channel transcript location for a session id. Each channel's transcripts live in its own
    // <channels_base>/<channelId>/sessions/ dir, and the transcript filename embeds the session id, so the first
    // channel dir holding <sessionId>.jsonl is its owner. Used by the sidecar route to persist into THE session's
    // transcript without making the sidecar carry the channel id.
    public static string? FindTranscriptAcrossChannels(string channelsBase, string sessionId)
    {
        if (!IsPlainSessionId(sessionId)) return null;
        if (!Directory.Exists(channelsBase)) return null;
        foreach (var channelDir in Directory.GetDirectories(channelsBase))
        {
            // The first channel dir holding the transcript wins; a channel without a sessions/ dir
            // simply yields no match.
            var candidate = Path.Combine(channelDir, "sessions", sessionId + ".jsonl");
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    // Delete every on-disk file for ONE session, across channels. Mirrors FindTranscriptAcrossChannels
    // (the session→channel mapping) but removes ALL <channels_base>/*/sessions/<sessionId>* artifacts plus a
    // <sessionId> subdirectory when present.
    // Best-effort: a file that can't be deleted (OS lock on a live writer) goes in Skipped rather than throwing, and
    // retries once after a short delay (bounded at exactly one retry so a genuine lock still surfaces as Skipped).
    // Async because the retry (TryDeleteAsync) awaits a delay.
    public static async Task<SessionDeleteResult> DeleteSessionFilesAsync(string channelsBase, string sessionId)
    {
        var result = new SessionDeleteResult(sessionId);
        // A rejected id deletes nothing and returns a result with Deleted 0 and no Skipped
        // entries.
        if (!IsPlainSessionId(sessionId)) return result;
        if (!Directory.Exists(channelsBase)) return result;

        foreach (var channelDir in Directory.GetDirectories(channelsBase))
        {
            var sessionsDir = Path.Combine(channelDir, "sessions");
            if (!Directory.Exists(sessionsDir)) continue;

            string[] files;
            // IsPlainSessionId has already excluded '*' and '?', so the appended '*' is the only
            // wildcard in the pattern. DirectoryNotFoundException covers the dir vanishing between
            // the Exists check and the listing.
            try { files = Directory.GetFiles(sessionsDir, sessionId + "*"); }
            catch (DirectoryNotFoundException) { continue; }

            foreach (var file in files)
            {
                if (await TryDeleteAsync(() => File.Delete(file))) result.Deleted++;
                else result.Skipped.Add(file);
            }

            var sessionSubDir = Path.Combine(sessionsDir, sessionId);
            if (Directory.Exists(sessionSubDir))
            {
                // The subdirectory counts as one item in Deleted regardless of how many files it
                // held.
                if (await TryDeleteAsync(() => Directory.Delete(sessionSubDir, recursive: true))) result.Deleted++;
                else result.Skipped.Add(sessionSubDir);
            }
        }
        return result;
    }

    // Shared best-effort delete: absent-now counts as success (already gone); a transient handle/IO lock retries ONCE
    // after a short delay; a persistent I/O or access error returns false (the caller surfaces
    // it via Skipped).
    private static async Task<bool> TryDeleteAsync(Action delete)
    {
        // At most two delete calls with one 75 ms pause between them: attempt 0 fails, waits,
        // attempt 1 fails and returns false. Exceptions other than not-found, IO or access errors
        // propagate to the caller.
        for (var attempt = 0; ; attempt++)
        {
            try { delete(); return true; }
            catch (DirectoryNotFoundException) { return true; }
            catch (FileNotFoundException) { return true; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
            // Delay only the transient-lock path; a not-found is never retried.
            if (attempt >= 1) return false;
            await Task.Delay(75);
        }
    }

    // Per-session working folder, written by session.create at create time with the session's OWN explicit folder
    // override or its channel folder (see SessionFileReader.WriteSessionMetaAsync). When
    // absent (a session that predates the sidecar, or one opened over a project/session path the SPA supplies as
    // the composer's selected folder), SessionListPane falls back to the channel folder it was listed under. Name +
    // start time both come from the transcript file itself. Explicit channelFolderPath param (default null) keeps
    // the helper testable without a host/runtime context.
    private static SessionSummaryDto? TryReadSummary(
        string path, string channelId, string? channelFolderPath, ILogger? logger = null)
    {
        try
        {
            // A disappeared/unreadable transcript raises out of this block; the catch returns null and the
            // caller's .OfType<non-null> silently drops it (plus a log when one was injected).
            var id = Path.GetFileNameWithoutExtension(path);
            // GetCreationTimeUtc returns a fixed placeholder time rather than throwing for a
            // missing file, so a vanished transcript is caught by the line reads below, not here.
            var startedAt = File.GetCreationTimeUtc(path);

            // The id comes from the on-disk file name; if it is not a plain id, MetaPath throws
            // and the catch skips this session.
            var meta = ParseSessionMeta(MetaPath(Path.GetDirectoryName(path)!, id), logger);
            var name = meta?.Title;
            if (string.IsNullOrWhiteSpace(name))
            {
                // Fallback: a session without a user title is named from its first
                // transcript line's content, truncated to 50 chars. Scan only until that first non-blank line — stopping
                // early, so a long transcript is never fully read to name one session.
                name = "New Chat";
                foreach (var line in ReadLinesShared(path))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    // The first non-blank line is parsed whatever its entry_type; if it is not
                    // valid JSON, the throw drops the whole summary via the catch below.
                    using var doc = JsonDocument.Parse(line);
                    if (doc.RootElement.TryGetProperty("content", out var contentProp))
                    {
                        var content = contentProp.GetString() ?? "";
                        // Example: an 80-char content becomes its first 50 chars plus "...", 53
                        // chars in all; content of exactly 50 chars is kept whole.
                        name = content.Length > 50 ? content.Substring(0, 50) + "..." : content;
                    }
                    break;
                }
            }

            // Counts every non-blank line, including tool/system rows, so this can exceed the
            // number of turns ReadHistoryAsync yields.
            var messageCount = ReadLinesShared(path).Count(l => !string.IsNullOrWhiteSpace(l));
            // A meta that is absent, unreadable or has a non-string working_path falls back to the
            // folder of the channel being listed.
            var workingPath = meta?.WorkingPath ?? channelFolderPath;
                return new SessionSummaryDto(id, name, startedAt, messageCount, workingPath, channelId);
        }
        catch (Exception ex)
        {
            // A transcript that vanished or can't be read mid-enumeration must not abort the
            // whole channel listing — skip it, visibly (the caller's null filter sees the null return).
            if (logger != null)
                LogSessionSummaryUnreadable(logger, path, ex);
            return null;
        }
    }
    // Result of a best-effort session-file cleanup: how many on-disk files were removed and which ones could not be
    // (OS lock on a live writer, e.g. the session's still-running reply thread). Skipped files remain, hence
    // FullyDeleted = false.
    public sealed record SessionDeleteResult(string SessionId)
    {
        public int Deleted { get; set; }
        public List<string> Skipped { get; } = [];
        /// <summary>
        /// Also true when nothing matched or the id was rejected, since Skipped is then empty and
        /// Deleted is 0.
        /// </summary>
        public bool FullyDeleted => Skipped.Count == 0;
    }
}
