namespace DesktopHost.Processes;

/// <summary>
/// How the supervisor reacts when the child exits or fails to report ready.
/// </summary>
public sealed class RestartPolicy
{
    /// <summary>
    /// The waits between starts. The last item is reused once the list
    /// runs out: <c>[2s, 8s, 32s]</c> gives waits of 2, 8, 32, 32, ….
    /// </summary>
    public IReadOnlyList<TimeSpan> Delays { get; set; } =
    [
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(8),
        TimeSpan.FromSeconds(32),
    ];

    /// <summary>
    /// How long a child has to run before the backoff starts again from
    /// scratch. Without this, a service that dies once an hour would
    /// eventually be restarted only every 32 seconds.
    /// </summary>
    public TimeSpan StableAfter { get; set; } = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Whether the child's exit code says "do not restart me". Called only
    /// when the child actually exited; a child whose ready signal timed out
    /// is retried regardless.
    /// </summary>
    public Func<int, bool>? IsPermanentExit { get; set; }
}
