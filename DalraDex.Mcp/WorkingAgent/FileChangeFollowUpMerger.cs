namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// Coalesces additional filesystem change evidence into a pending follow-up turn.
/// Only evidence observed for the same path may coalesce; distinct pending paths are never coalesced.
/// </summary>
internal static class FileChangeFollowUpMerger
{
    public static void Merge(Dictionary<string, FileChangeInfo> pending, IEnumerable<FileChangeInfo> incoming)
    {
        ArgumentNullException.ThrowIfNull(pending);
        ArgumentNullException.ThrowIfNull(incoming);
        foreach (FileChangeInfo info in incoming)
        {
            // Later evidence supplies every field except change type and origin, which are
            // combined with the earlier entry's values.
            if (pending.TryGetValue(info.Path, out FileChangeInfo? existing))
            {
                // Same-path coalescing only — never cross-path.
                pending[info.Path] = info with
                {
                    ChangeType = FolderWatchContext.CoalesceChangeType(existing.ChangeType, info.ChangeType),
                    Origin = FolderWatchContext.CoalesceOrigin(existing.OriginOrUnknown, info.OriginOrUnknown)
                };
            }
            else
            {
                pending[info.Path] = info;
            }
        }
    }

    /// <summary>
    /// Keys compare ignoring case, so paths differing only in letter case share one pending entry
    /// and coalesce.
    /// </summary>
    public static Dictionary<string, FileChangeInfo> NewPending() => new(StringComparer.OrdinalIgnoreCase);
}
