using System.Diagnostics;

namespace DesktopHost.Processes;

/// <summary>
/// How the supervised child is asked to stop, from politest to most forceful.
/// </summary>
public sealed class StopPolicy
{
    /// <summary>
    /// An application-protocol shutdown: send a shutdown request over the
    /// child's own IPC and wait for it to exit. Receives the process handle
    /// — never the pid, because pids are reused.
    /// </summary>
    public Func<Process, CancellationToken, Task>? GracefulStop { get; set; }

    /// <summary>
    /// How long the graceful step may take before the process is killed.
    /// </summary>
    public TimeSpan GracefulTimeout { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// After the graceful step: ask the main window to close.
    /// </summary>
    public bool CloseMainWindow { get; set; }

    /// <summary>
    /// How long the child is given to exit after its main window was asked
    /// to close.
    /// </summary>
    public TimeSpan CloseMainWindowTimeout { get; set; } = TimeSpan.FromSeconds(3);
}
