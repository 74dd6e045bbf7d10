/*
 * Runs a hosted background loop that periodically asks the agent process manager to reclaim idle
 * sessions, using the idle timeout and sweep interval from AgentProcessOptions. A non-positive
 * timeout turns the loop off entirely, and a non-positive sweep interval falls back to five
 * minutes.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DalraDex.Mcp.Sessions;

public sealed partial class IdleSessionReaperService : BackgroundService
{
    private AgentProcessManager _manager;
    private IOptions<AgentProcessOptions> _opts;
    private ILogger<IdleSessionReaperService> _logger;

    public IdleSessionReaperService(AgentProcessManager manager, IOptions<AgentProcessOptions> opts, ILogger<IdleSessionReaperService> logger)
    {
        _manager = manager;
        _opts = opts;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var timeout = _opts.Value.IdleSessionTimeout;
        // A zero or negative timeout disables reclamation: the method logs and returns, so the
        // hosted service finishes without ever creating a timer.
        if (timeout <= TimeSpan.Zero)
        {
            LogDisabled(_logger);
            return;
        }
        // Example: an interval of zero becomes five minutes. The timer's first tick comes one
        // interval after startup, so no sweep runs at startup itself.
        var interval = _opts.Value.IdleSessionSweepInterval > TimeSpan.Zero
            ? _opts.Value.IdleSessionSweepInterval
            : TimeSpan.FromMinutes(5);

        using var timer = new PeriodicTimer(interval);
        try
        {
            // On shutdown, cancelling the token makes the wait throw OperationCanceledException,
            // which the outer catch absorbs to end the loop quietly.
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                // A failed sweep is logged and swallowed so the next tick still runs. Cancellation
                // is excluded from this catch so it reaches the outer handler.
                try
                {
                    var count = await _manager.ReclaimIdleSessionsAsync();
                    if (count > 0) LogSweepReclaimed(_logger, count);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    LogSweepFailed(_logger, ex);
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Idle session reclamation disabled (IdleSessionTimeout is not positive)")]
    private static partial void LogDisabled(ILogger logger);

    [LoggerMessage(Level = LogLevel.Information, Message = "Reclaimed {Count} idle session(s)")]
    private static partial void LogSweepReclaimed(ILogger logger, int count);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Idle session sweep failed")]
    private static partial void LogSweepFailed(ILogger logger, Exception ex);
}
