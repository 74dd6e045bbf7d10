using DalraDex.Rag.Services;

namespace DalraDex.Mcp.Endpoints;

/// <summary>
/// Waits out an in-flight model warmup before an endpoint answers "not ready".
/// </summary>
internal static class LocalModelWarmGate
{
    internal static readonly TimeSpan DefaultMaxWait = TimeSpan.FromSeconds(90);

    internal static readonly TimeSpan DefaultPollInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Polls until a model is available. Gives up when the manager stops
    /// warming, when a real download is running, or when the wait exceeds
    /// <paramref name="maxWait"/>.
    /// </summary>
    internal static async Task<bool> WaitForLoadAsync(
        Func<bool> isWarming,
        Func<bool> isRealDownload,
        Func<bool> hasModel,
        TimeSpan maxWait,
        TimeSpan pollInterval,
        CancellationToken ct,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Func<long>? clockMs = null)
    {
        if (delay is null)
        {
            delay = Task.Delay;
        }

        if (clockMs is null)
        {
            // TickCount64 is monotonic, so wall-clock changes can't stretch the wait.
            clockMs = () => Environment.TickCount64;
        }

        var startMs = clockMs();
        while (true)
        {
            if (hasModel())
            {
                return true;
            }

            if (!isWarming())
            {
                return false;
            }

            if (isRealDownload())
            {
                return false;
            }

            // Checked last, so a model present at the deadline still wins. Example: start 1000,
            // now 91000 ms is 90000 ≥ 90000, so it gives up.
            if (clockMs() - startMs >= maxWait.TotalMilliseconds)
            {
                return false;
            }

            // With the default Task.Delay, cancelling ct throws instead of returning false.
            await delay(pollInterval, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A download that reports progress below 100 % is a real download, not a
    /// short warmup worth waiting for.
    /// </summary>
    internal static bool IsRealDownload(LocalModelState state, double? downloadProgressPercent)
    {
        // Unknown progress counts as warmup, so the gate keeps waiting.
        if (state == LocalModelState.Downloading && downloadProgressPercent is { } percent)
        {
            return percent < 100d;
        }

        return false;
    }
}
