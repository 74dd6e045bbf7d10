namespace DesktopHost.Processes;

/// <summary>
/// The Windows exit codes this layer is allowed to interpret. Every other
/// exit code is the child's own business and is surfaced verbatim, including
/// in <see cref="DesktopProcessException.ExitCode" />.
/// </summary>
public static class ExitCodes
{
    /// <summary>
    /// 0xE0434352: the exit code with which the .NET runtime reports an
    /// unhandled managed exception.
    /// </summary>
    public const int UnhandledManagedException = unchecked((int)0xE0434352);

    /// <summary>
    /// Is this exit code the runtime's unhandled-managed-exception marker
    /// rather than a native crash?
    /// </summary>
    public static bool IsUnhandledManagedException(int exitCode) =>
        exitCode == UnhandledManagedException;
}
