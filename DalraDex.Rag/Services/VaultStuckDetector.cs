using FluxFeed.Domain.Entities;
using FluxFeed.Domain.Enums;

namespace DalraDex.Rag.Services;

/// <summary>The set of vault entries stuck mid-processing. Pure predicate; conversion to
/// Failure / counter is composition's job.</summary>
public static class VaultStuckDetector
{
    /// <summary>Entries at Refined whose age exceeds threshold. Age = LastProcessedAt ?? CreatedAt so
    /// a long-running re-process (status flip + LastProcessedAt touched) isn't punished from CreatedAt.</summary>
    public static IReadOnlyList<VaultEntry> FindStuck(
        IReadOnlyList<VaultEntry> entries, TimeSpan threshold, DateTimeOffset now)
    {
        var stuck = new List<VaultEntry>();
        foreach (var entry in entries)
        {
            if (entry.Stage != ProcessingStage.Refined)
                continue;

            var last = entry.LastProcessedAt ?? entry.CreatedAt;
            // Strictly greater. With a 30 minute threshold and a last touch at 10:00, the entry is
            // stuck at 10:31 but not at 10:30. A timestamp in the future never counts.
            if (now - last > threshold)
                stuck.Add(entry);
        }
        return stuck;
    }
}
