namespace DalraDex.Agent.Diagnostics;

/// <summary>
/// Reports a defensive event when the agent had to compensate for incorrect behaviour elsewhere.
/// Helps surface agent bugs without failing user operations.
/// </summary>
public interface IDefensiveEventReporter
{
    /// <summary>
    /// Reports a defensive event. Never throws - reporting failures are silently ignored.
    /// </summary>
    /// <param name="category">A stable, prefixed category: "compensated:...", "mcp:...", "json-recovery:...".
    /// Prefix is REQUIRED for all categories; unprefixed names are non-compliant with the stderr contract.</param>
    /// <param name="detail">Short description, at most a sentence. No secrets.</param>
    /// <param name="ct">Cancellation token.</param>
    Task ReportAsync(string category, string detail, CancellationToken ct = default);
}
