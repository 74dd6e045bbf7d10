using System.Text.Json;

namespace DalraDex.Security;

/// <summary>
/// Severity levels for security risks.
/// </summary>
public enum GuardSeverity
{
    /// <summary>
    /// Declared first, so an unset GuardSeverity is None.
    /// </summary>
    None,
    High,
    Critical
}
