namespace DalraDex.Agent.Tools;

/// <summary>
/// Context holder for the per-session working directory override.
/// </summary>
public sealed class WorkingPathContext
{
    /// <summary>
    /// Volatile so readers on other threads see the latest path without a lock.
    /// </summary>
    private volatile string? _workingPath;

    /// <summary>
    /// Gets the current working path override, or null if not set.
    /// </summary>
    public string? WorkingPath => _workingPath;

    /// <summary>
    /// Sets the working path override.
    /// Pass null or empty string to clear the override.
    /// </summary>
    public void SetWorkingPath(string? path)
    {
        // Whitespace-only input also clears the override, so WorkingPath is never blank, only null
        // or non-blank.
        _workingPath = string.IsNullOrWhiteSpace(path) ? null : path;
    }
}
