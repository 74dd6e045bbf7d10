using System.Diagnostics;

using ChildProcessGuard;

using Microsoft.Extensions.Logging;

namespace DesktopHost.Processes;

/// <summary>
/// Everything a supervisor needs to know about its child, and the policy of
/// its restarts. Validated once, when the supervisor is built.
/// </summary>
public sealed class ProcessSupervisorOptions
{
    /// <summary>The supervisor's name. Required.</summary>
    public string Name { get; set; } = "";

    /// <summary>
    /// What the supervisor starts. A function, not a value: it is called at
    /// every start, so each start can get fresh values (a new IPC token, a
    /// fresh listen address).
    /// </summary>
    public Func<SupervisedCommand> Command { get; set; } = null!;

    /// <summary>
    /// What "the child is ready" means for this child.
    /// </summary>
    public Func<Process, CancellationToken, Task>? Ready { get; set; }

    /// <summary>
    /// How long readiness may take before the start counts as failed and is
    /// retried under the restart policy.
    /// </summary>
    public TimeSpan? ReadyTimeout { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>The restart policy.</summary>
    public RestartPolicy Restart { get; set; } = new();

    /// <summary>Defines how to stop an already started process.</summary>
    public StopPolicy Stop { get; set; } = new();

    /// <summary>
    /// Optional application-level liveness probing.
    /// </summary>
    public LivenessPolicy? Liveness { get; set; }

    /// <summary>
    /// The guardian whose children this supervisor starts. Create one per
    /// application, not per supervisor.
    /// </summary>
    public ProcessGuardian? Guardian { get; set; }

    /// <summary>
    /// Whether the child is kept alive after the supervisor ends.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>This is off by default.</b>
    /// </para>
    /// <para>
    /// Turning it on requires a <see cref="Guardian" /> configured to let
    /// its children outlive their owner. Validation rejects the combination
    /// of a guardian that does not with this flag set.
    /// </para>
    /// </remarks>
    public bool ChildOutlivesSupervisor { get; set; }

    /// <summary>How many of the child's most recent stderr lines are kept for logs.</summary>
    public int StderrTailLines { get; set; } = 20;

    /// <summary>Used by restart timing and liveness probing.</summary>
    public TimeProvider TimeProvider { get; set; } = TimeProvider.System;

    /// <summary>Used for logging</summary>
    public ILogger? Logger { get; set; }

    /// <summary>
    /// Runs once, when the supervisor is built; starts rely on these checks and do not repeat them.
    /// </summary>
    internal void Validate()
    {
        if (string.IsNullOrWhiteSpace(Name))
        {
            throw new ArgumentException("A name is required.", nameof(Name));
        }

        // The property defaults to null! and so compiles unset; without this check the gap would
        // surface only at the first start.
        if (Command is null)
        {
            throw new ArgumentException("A command resolver is required.", nameof(Command));
        }

        // Both have defaults but are settable, so null can still be assigned.
        ArgumentNullException.ThrowIfNull(Restart);
        ArgumentNullException.ThrowIfNull(Stop);

        // Only the sign is checked: a zero delay is accepted and means restarting at once.
        if (Restart.Delays.Any(d => d < TimeSpan.Zero))
        {
            throw new ArgumentOutOfRangeException(nameof(Restart), "A restart delay cannot be negative.");
        }

        // Null turns the timeout off; zero or negative is rejected.
        if (ReadyTimeout is { } readyTimeout && readyTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(ReadyTimeout),
                "The ready timeout must be positive, or null.");
        }

        // Zero is accepted and keeps no stderr lines.
        if (StderrTailLines < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(StderrTailLines));
        }

        // Only a guardian whose options explicitly say false is rejected; a null guardian or null
        // guardian options pass this check.
        if (ChildOutlivesSupervisor &&
            Guardian?.Options is { ChildrenOutliveOwner: false })
        {
            throw new ArgumentException(
                "The child can outlive the supervisor only if the guardian lets its children outlive their owner.",
                nameof(Guardian));
        }

        // Liveness is optional, so null skips its checks.
        Liveness?.Validate();
    }
}
