/*
 * Runs file and directory deletes and moves, retrying those that fail with IOException or
 * UnauthorizedAccessException. Retries stop once a time budget runs out, and pauses grow linearly
 * up to a cap. Run measures elapsed time from before the first attempt and passes real sleeping
 * and logging into Patiently. Patiently and its async twin take the clock, the pause and the
 * transient test as delegates. The Try variants swallow the same two exception types, including
 * those left after retries, and return false.
 */
using Microsoft.Extensions.Logging;

namespace DesktopHost.Files;

/// <summary>
/// Patience is the whole time budget, measured from the first attempt. PauseStep is the growth per
/// attempt, and MaxPause caps each pause.
/// </summary>
public sealed record FileRetryOptions(TimeSpan Patience, TimeSpan PauseStep, TimeSpan MaxPause)
{
    public static FileRetryOptions Default { get; } = new(
        Patience: TimeSpan.FromSeconds(25),
        PauseStep: TimeSpan.FromSeconds(1),
        MaxPause: TimeSpan.FromSeconds(3));

    internal TimeSpan PauseAfter(int attempt)
    {
        // With the defaults, attempt 1 pauses 1 s and attempt 2 pauses 2 s; attempt 5 would be 5 s
        // but is capped to 3 s.
        var pause = PauseStep * attempt;
        return pause < MaxPause ? pause : MaxPause;
    }

    internal void Validate()
    {
        // Zero is allowed: zero Patience means a single attempt, since elapsed time is never below
        // zero.
        ArgumentOutOfRangeException.ThrowIfLessThan(Patience, TimeSpan.Zero);
        ArgumentOutOfRangeException.ThrowIfLessThan(PauseStep, TimeSpan.Zero);
        ArgumentOutOfRangeException.ThrowIfLessThan(MaxPause, TimeSpan.Zero);
    }
}

public static partial class FileRetry
{
    /// <summary>
    /// These throw the last failure once it is not transient or the patience has run out.
    /// </summary>
    public static void DeleteFile(string path, ILogger? logger = null, FileRetryOptions? options = null) =>
        Run(() => File.Delete(path), "File.Delete", path, logger, options);

    public static void MoveFile(string source, string destination, bool overwrite = true, ILogger? logger = null, FileRetryOptions? options = null) =>
        Run(() => File.Move(source, destination, overwrite), "File.Move", source + " -> " + destination, logger, options);

    public static void DeleteDirectory(string path, ILogger? logger = null, FileRetryOptions? options = null) =>
        Run(() => Directory.Delete(path, recursive: true), "Directory.Delete", path, logger, options);

    public static void MoveDirectory(string source, string destination, ILogger? logger = null, FileRetryOptions? options = null) =>
        Run(() => Directory.Move(source, destination), "Directory.Move", source + " -> " + destination, logger, options);

    /// <summary>
    /// When retry is false, the delete is tried once; either way, a final IOException or
    /// UnauthorizedAccessException becomes false.
    /// </summary>
    public static bool TryDeleteFile(string path, ILogger? logger = null, bool retry = false, FileRetryOptions? options = null) =>
        TryRun(() => { if (retry) DeleteFile(path, logger, options); else File.Delete(path); }, "File.Delete", path, logger);

    public static bool TryDeleteDirectory(string path, ILogger? logger = null, bool retry = false, bool recursive = true, FileRetryOptions? options = null) =>
        TryRun(() => { if (retry) Run(() => Directory.Delete(path, recursive), "Directory.Delete", path, logger, options); else Directory.Delete(path, recursive); }, "Directory.Delete", path, logger);

    private static bool TryRun(Action operation, string operationName, string context, ILogger? logger)
    {
        try
        {
            operation();
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A failed best-effort removal is only logged at Debug level, and only when a logger
            // is given.
            if (logger is not null) LogLeftBehind(logger, exception, operationName, context);
            return false;
        }
    }

    private static void Run(Action operation, string operationName, string context, ILogger? logger, FileRetryOptions? options)
    {
        // Options are checked on every call, so negative durations throw
        // ArgumentOutOfRangeException before any attempt.
        options ??= FileRetryOptions.Default;
        options.Validate();
        // The start timestamp is taken before the first attempt, so its duration counts against
        // the patience.
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        Patiently(
            operation,
            options.Patience,
            options.PauseAfter,
            exception => exception is IOException or UnauthorizedAccessException,
            () => System.Diagnostics.Stopwatch.GetElapsedTime(started),
            Thread.Sleep,
            (exception, attempt, pause) =>
            {
                if (logger is not null)
                {
                    LogRetrying(
                        logger,
                        exception,
                        operationName,
                        attempt,
                        (int)pause.TotalMilliseconds,
                        (int)options.Patience.TotalMilliseconds,
                        context);
                }
            });
    }

    /// <summary>
    /// The clock, the pause and the transient test are all supplied by the caller, so this loop has
    /// no timing or logging of its own.
    /// </summary>
    internal static void Patiently(
        Action operation,
        TimeSpan patience,
        Func<int, TimeSpan> pauseAfter,
        Func<Exception, bool> transient,
        Func<TimeSpan> elapsed,
        Action<TimeSpan> pause,
        Action<Exception, int, TimeSpan>? retrying = null)
    {
        // A failure is retried only while the exception is transient and elapsed is still below
        // patience. Otherwise the exception filter lets it propagate from the operation unchanged.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                operation();
                return;
            }
            catch (Exception exception) when (transient(exception) && elapsed() < patience)
            {
                // With patience 25 s, 24.2 s elapsed and attempt 4, pauseAfter gives 3 s but only
                // 0.8 s is left, so the wait is 0.8 s and one last attempt follows.
                var wait = PauseWithin(attempt, patience, pauseAfter, elapsed);
                retrying?.Invoke(exception, attempt, wait);
                pause(wait);
            }
        }
    }

    /// <summary>
    /// Same loop as Patiently, except the pause is awaited. The token is passed only to the pause,
    /// so the operation itself runs synchronously and can't be cancelled.
    /// </summary>
    internal static async Task PatientlyAsync(
        Action operation,
        TimeSpan patience,
        Func<int, TimeSpan> pauseAfter,
        Func<Exception, bool> transient,
        Func<TimeSpan> elapsed,
        Func<TimeSpan, CancellationToken, Task> pause,
        Action<Exception, int, TimeSpan>? retrying = null,
        CancellationToken ct = default)
    {
        for (var attempt = 1; ; attempt++)
        {
            TimeSpan wait;
            try
            {
                operation();
                return;
            }
            catch (Exception exception) when (transient(exception) && elapsed() < patience)
            {
                wait = PauseWithin(attempt, patience, pauseAfter, elapsed);
                retrying?.Invoke(exception, attempt, wait);
            }

            // The pause is awaited after the catch block has finished, using the wait chosen
            // there; a cancelled pause ends the loop with its exception.
            await pause(wait, ct).ConfigureAwait(false);
        }
    }

    private static TimeSpan PauseWithin(int attempt, TimeSpan patience, Func<int, TimeSpan> pauseAfter, Func<TimeSpan> elapsed)
    {
        // Time left is clamped at zero, so a pause is never negative even when the clock has
        // passed the patience.
        var left = patience - elapsed();
        if (left < TimeSpan.Zero) left = TimeSpan.Zero;
        var pause = pauseAfter(attempt);
        return pause <= left ? pause : left;
    }

    /// <summary>
    /// The logging bodies are generated from these attributes. Best-effort failures log at Debug,
    /// and each retry logs at Warning with the pause and patience in whole milliseconds.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Debug, Message = "{Operation} failed (best effort, left behind): {Context}")]
    private static partial void LogLeftBehind(ILogger logger, Exception exception, string operation, string context);

    [LoggerMessage(Level = LogLevel.Warning, Message = "{Operation} failed (attempt {Attempt}), retrying in {Pause} ms within {Patience} ms: {Context}")]
    private static partial void LogRetrying(ILogger logger, Exception exception, string operation, int attempt, int pause, int patience, string context);
}
