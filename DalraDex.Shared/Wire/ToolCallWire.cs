namespace DalraDex.Wire;

/// <summary>How long one tool call may run, on the agent's side and on the host's.</summary>
public static class ToolCallWire
{
    /// <summary>The agent's own deadline for one tool call.</summary>
    public static readonly TimeSpan CallLimit = TimeSpan.FromMinutes(10);

    /// <summary>
    /// The host's stop for a tool call still in flight: past <see cref="CallLimit"/>, so the agent's
    /// own deadline ends the call first and the host only stops a run that did not.
    /// </summary>
    public static readonly TimeSpan HostBackstop = CallLimit + TimeSpan.FromMinutes(1);
}
