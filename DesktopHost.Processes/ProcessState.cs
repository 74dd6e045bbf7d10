namespace DesktopHost.Processes;

/// <summary>Where a supervisor is in its lifecycle.</summary>
public enum ProcessState
{
    /// <summary>No child is running.</summary>
    Stopped,

    /// <summary>A child was started; readiness is pending.</summary>
    Starting,

    /// <summary>The child reported ready.</summary>
    Running,

    /// <summary>A child exited or failed to become ready; a restart is scheduled.</summary>
    Restarting,

    /// <summary>The child could not be started (resolver or spawn error). Start again to retry.</summary>
    Failed,
}
