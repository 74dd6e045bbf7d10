using DalraDex.Mcp.Sessions;
using DalraDex.Security;

namespace DalraDex.Mcp.Versions;

/// <summary>
/// Keeps a restore point of a file an agent session is about to change: once per file per turn, in the
/// store the file belongs to, with the session, turn and tool in its meta (which is what app undo finds
/// the turn's versions by). A refused or failed keep throws <see cref="FileVersionException"/>.
/// </summary>
public static class AgentEditSnapshot
{
    /// <summary>
    /// Reason is one of "denied", "new_file", "kept_this_turn", "kept" or "unchanged".
    /// </summary>
    public sealed record Outcome(bool Saved, int? Version, string Reason);

    public static async Task<Outcome> KeepAsync(
        AgentSession? session, string sessionId, string fullPath, string? tool,
        FileVersionService versions, string profileHome, CancellationToken ct)
    {
        // Checked first, so a denied path neither reaches the store nor is recorded as created
        // this turn.
        if (PathDenylist.IsDenied(fullPath))
            return new Outcome(false, null, "denied");
        if (!File.Exists(fullPath))
        {
            // A file that does not exist yet has nothing to keep, so it is only marked as created.
            // The stored 0 carries no meaning.
            session?.CreatedThisTurn[fullPath] = 0;
            return new Outcome(false, null, "new_file");
        }
        // A later edit in the same turn reuses the first version number, so the restore point
        // stays the state before the turn's first change.
        if (session is not null && session.VersionedThisTurn.TryGetValue(fullPath, out var kept))
            return new Outcome(false, kept, "kept_this_turn");

        var meta = new Dictionary<string, string> { ["session"] = sessionId };
        if (session?.TurnId is { } turn) meta["turn"] = turn;
        if (!string.IsNullOrEmpty(tool)) meta["tool"] = tool;
        // Saved as an automatic version by actor "agent", with no label.
        var (version, saved) = await versions.SaveReportingAsync(
            FileVersionService.StoreForFile(fullPath, profileHome), fullPath, true, "agent", meta, null, ct);
        // Recorded even when nothing new was saved, so an unchanged file is not offered to the
        // store again this turn.
        session?.VersionedThisTurn[fullPath] = version.Number;
        return new Outcome(saved, version.Number, saved ? "kept" : "unchanged");
    }
}
