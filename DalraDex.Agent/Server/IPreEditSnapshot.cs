namespace DalraDex.Agent.Server;

/// <summary>
/// Forensic backing for <see cref="FilerFileToolExecutor"/>'s
/// <c>filer_rollback</c> compensation.
///
/// WHY AN INTERFACE: the executor lives in the agent, while the object store that implements this lives
/// elsewhere — the agent must not acquire a reference to that assembly (the same shape as every other
/// seam this class crosses: IState / IFilerTriggerService / IFilerCapabilityService /
/// IRoutingObligationResolver). Null when no store is configured.
/// </summary>
public interface IPreEditSnapshot
{
    /// <summary>
    /// Snapshots the file at <paramref name="fullPath"/>'s current bytes, naming which operation is about to
    /// change them. Returns the object hash, or null when the file does not exist (a creation — the
    /// rollback writer reads that as "the prior state was absent"). Never throws: a hashing or disk failure
    /// is returned as <see cref="SnapshotAnswer.Error"/> with a message safe to put in a tool result.
    /// </summary>
    Task<SnapshotAnswer> BeforeChangeAsync(string fullPath, string tool, CancellationToken ct);
}
