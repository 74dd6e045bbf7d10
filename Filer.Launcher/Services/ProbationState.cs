namespace Filer.Launcher.Services;

/// <summary>
/// The outcome of the probation check performed before the guardian spawns Desktop.
/// </summary>
public enum ProbationResult
{
    /// <summary>No probation step applied.</summary>
    None,

    /// <summary>A pending early-life candidate was rolled back to its paired known-good host.</summary>
    RolledBack,

    /// <summary>A pending early-life candidate failed to roll back. Spawning cannot be trusted.</summary>
    RollbackFailed,
}
