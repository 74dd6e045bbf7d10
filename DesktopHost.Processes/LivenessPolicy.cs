using System.Diagnostics;

namespace DesktopHost.Processes;

/// <summary>
/// Detection of "alive enough to be external, dead to the user".
/// </summary>
/// <remarks>
/// A crashed Electron renderer leaves the main process alive for minutes,
/// still holding its single-instance lock; the user sees a dead app that the
/// supervisor considers healthy. The host's answer is an application-level
/// probe: the same renderer answers or does not.
/// </remarks>
public sealed class LivenessPolicy
{
    /// <summary>
    /// Checks one liveness sample: <see langword="true" /> means alive.
    /// Receives the process handle, never the pid. A probe that throws or
    /// times out is a miss.
    /// </summary>
    public Func<Process, CancellationToken, Task<bool>>? Probe { get; set; }

    /// <summary>How often the child is probed.</summary>
    public TimeSpan Period { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>How long one probe may take before it counts as a miss.</summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Consecutive misses before a "live" child is presumed wedged and is
    /// killed so the normal restart path takes over.
    /// </summary>
    public int FailureThreshold { get; set; } = 3;

    /// <summary>
    /// No probes at all during this window after the child turns Ready.
    /// Set it above the worst accepted startup time behind the desktop shell.
    /// </summary>
    public TimeSpan StartupGrace { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Runs from the supervisor options' own validation when a policy is set, so a bad policy fails
    /// when the supervisor is built rather than at the first probe.
    /// </summary>
    internal void Validate()
    {
        // Without a probe there is nothing to sample, so the policy is rejected instead of never
        // probing.
        if (Probe is null)
        {
            throw new ArgumentException("A liveness policy needs a probe.", nameof(Probe));
        }

        if (Period <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(Period), "The period must be positive.");
        }

        if (Timeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(Timeout), "The timeout must be positive.");
        }

        // A threshold of 1 kills the child on its first miss.
        if (FailureThreshold < 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(FailureThreshold),
                "At least one miss is needed.");
        }

        // Zero is allowed, and then probing may start as soon as the child is Ready.
        if (StartupGrace < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(StartupGrace),
                "The grace cannot be negative.");
        }
    }
}
