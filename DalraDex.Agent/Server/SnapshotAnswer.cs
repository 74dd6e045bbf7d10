namespace DalraDex.Agent.Server;

/// <summary>The host's answer to a pre-edit snapshot: taken, not needed, or failed with a message the tool can show.</summary>
public sealed record SnapshotAnswer(bool Taken, string? Error = null)
{
    public static SnapshotAnswer Saved { get; } = new(true);

    /// <summary>
    /// NotNeeded and Failed both have Taken false; only Error tells them apart.
    /// </summary>
    public static SnapshotAnswer NotNeeded { get; } = new(false);

    public static SnapshotAnswer Failed(string error) => new(false, error);
}
