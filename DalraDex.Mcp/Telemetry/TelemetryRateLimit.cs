using Microsoft.Extensions.Logging;

namespace DalraDex.Mcp.Telemetry;

/// <summary>
/// Caps how many records each telemetry pipe may post per minute, so a looping window cannot flood the
/// outbox. Records over the cap are refused; the first refusal of each minute is logged.
/// </summary>
public sealed partial class TelemetryRateLimit
{
    internal const int PerMinute = 120;

    private readonly ILogger<TelemetryRateLimit> _logger;
    private readonly TimeProvider _time;
    private readonly Dictionary<TelemetryOrigin, (long Minute, int Taken)> _windows = new();
    private readonly Lock _gate = new();

    public TelemetryRateLimit(ILogger<TelemetryRateLimit> logger, TimeProvider? time = null)
    {
        _logger = logger;
        _time = time ?? TimeProvider.System;
    }

    public bool TryTake(TelemetryOrigin origin)
    {
        // Fixed calendar minutes, not a rolling window: up to 120 at the end of one minute and 120
        // more at the start of the next all pass.
        var minute = _time.GetUtcNow().ToUnixTimeSeconds() / 60;
        lock (_gate)
        {
            var (current, taken) = _windows.GetValueOrDefault(origin);
            if (current != minute)
                taken = 0;
            // The count keeps rising past the cap, so the warning fires once, on the 121st call of
            // the minute for that origin.
            _windows[origin] = (minute, taken + 1);
            if (taken < PerMinute)
                return true;
            if (taken == PerMinute)
                LogLimited(_logger, origin, PerMinute);
            return false;
        }
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "[telemetry] {Origin} posted more than {PerMinute} records this minute; the rest are dropped")]
    private static partial void LogLimited(ILogger logger, TelemetryOrigin origin, int perMinute);
}
