namespace DalraDex.Cli.Infrastructure;

/// <summary>
/// A single step taken when the primary provider fails — either a transient
/// retry on the primary, a permanent switch to the fallback, or exhaustion.
/// </summary>
public enum FallbackEventKind
{
    /// <summary>Transient error — retrying the primary.</summary>
    Retry,
    /// <summary>Switched permanently to the fallback.</summary>
    Fallback,
    /// <summary>
    /// The step when no retry or fallback remains and the request fails.
    /// </summary>
    Exhausted,
}
