/*
 * Streams server-sent events that tell a client a folder's contents changed. A POST to /watch
 * checks the path, sets event-stream headers, and starts two file system watchers that both push a
 * signal into a one-slot channel. Coalesce turns each burst of signals into one FolderChanged
 * item, and SseBusPump writes those items and heartbeats to the response. The stream runs until
 * the request is aborted or the application stops, and that cancellation ends the handler quietly.
 * A watcher that cannot be created is logged and replaced by null, so that source raises nothing.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

namespace DalraDex.Mcp.Endpoints;

/// <summary>
/// Empty type used only as the logger category for this endpoint.
/// </summary>
public sealed class FolderWatchLog;

public sealed record FolderChanged(string Path);

public static partial class ExplorerFolderWatch
{
    /// <summary>
    /// A burst counts as finished after 300 ms with no new signal.
    /// </summary>
    internal static readonly TimeSpan QuietWindow = TimeSpan.FromMilliseconds(300);
    /// <summary>
    /// Caps how long a burst can delay its event, measured from the burst's first signal, so
    /// constant activity still reports every 2 s.
    /// </summary>
    internal static readonly TimeSpan MaxDelay = TimeSpan.FromSeconds(2);

    internal static void Map(RouteGroupBuilder files)
    {
        files.MapPost("/watch", HandleWatch);
    }

    private static async Task HandleWatch(
        HttpContext ctx,
        FolderPathRequest request,
        IHostApplicationLifetime lifetime,
        ILogger<FolderWatchLog> log)
    {
        // The null-conditional also covers a missing body, so a null request gets the same 400
        // response.
        if (string.IsNullOrWhiteSpace(request?.Path))
        {
            await Results.BadRequest(new { error = "Body must be { \"path\": \"...\" }." }).ExecuteAsync(ctx);
            return;
        }
        var path = request.Path;

        var response = ctx.Response;
        response.ContentType = "text/event-stream";
        response.Headers.CacheControl = "no-cache";
        response.Headers.Connection = "keep-alive";

        // Ends the stream on either client disconnect or application shutdown.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, lifetime.ApplicationStopping);

        // Capacity 1 with DropOldest means writes from watcher threads never block or fail. Any
        // number of pending signals collapses into one, since only their presence matters.
        var signals = System.Threading.Channels.Channel.CreateBounded<bool>(
            new System.Threading.Channels.BoundedChannelOptions(1)
            {
                FullMode = System.Threading.Channels.BoundedChannelFullMode.DropOldest,
                SingleReader = false,
                SingleWriter = false,
            });

        // Either watcher may be null, and using skips disposal for a null reference. With both
        // null, the stream carries only heartbeats.
        using var watcher = Start(path, () => signals.Writer.TryWrite(true), log);
        using var appsWatcher = StartApps(path, () => signals.Writer.TryWrite(true), log);

        try
        {
            await SseBusPump.PumpAsync(
                Coalesce(signals.Reader, path, QuietWindow, MaxDelay, linkedCts.Token),
                async (frame, ct) =>
                {
                    await response.WriteAsync(frame, ct);
                    // Flushing each frame makes the client see an event as soon as it is written.
                    await response.Body.FlushAsync(ct);
                },
                heartbeatInterval: SseBusPump.HeartbeatInterval,
                ct: linkedCts.Token);
        }
        catch (OperationCanceledException)
        {
        }
    }

    internal static FileSystemWatcher Start(string path, Action changed, ILogger log)
    {
        FileSystemWatcher? watcher = null;
        try
        {
            watcher = new FileSystemWatcher(path)
            {
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.FileName
                    | NotifyFilters.DirectoryName
                    | NotifyFilters.Size
                    | NotifyFilters.LastWrite,
            };
            watcher.Created += (_, _) => changed();
            watcher.Deleted += (_, _) => changed();
            watcher.Changed += (_, e) =>
            {
                // A Changed event on an entry named .filer does not signal. Created, Deleted and
                // Renamed events for it still do.
                if (!string.Equals(e.Name, ".filer", StringComparison.OrdinalIgnoreCase))
                {
                    changed();
                }
            };
            watcher.Renamed += (_, _) => changed();
            // After an error, events may have been lost, so a refresh is signalled anyway.
            watcher.Error += (_, _) =>
            {
                LogWatchError(log);
                changed();
            };
            watcher.EnableRaisingEvents = true;
            return watcher;
        }
        catch (Exception ex) when (ex is ArgumentException
            or IOException
            or UnauthorizedAccessException
            or PlatformNotSupportedException)
        {
            LogUnwatchable(log, ex);
            watcher?.Dispose();
            // Returns null despite the non-nullable return type, so callers must accept null.
            return null!;
        }
    }

    internal static FileSystemWatcher StartApps(string path, Action changed, ILogger log)
    {
        FileSystemWatcher? watcher = null;
        try
        {
            var filer = Path.Combine(path, ".filer");
            // With no .filer subfolder there is nothing to watch; this returns null without
            // logging.
            if (!Directory.Exists(filer))
            {
                return null!;
            }

            void MaybeChanged(string? fullPath)
            {
                if (fullPath is null)
                {
                    return;
                }
                var rel = Path.GetRelativePath(filer, fullPath);
                // Matches the artifacts entry itself or anything beneath it, but not siblings with
                // a longer name: "artifacts/a.txt" signals, while "artifacts2" does not.
                if (rel.StartsWith("artifacts", StringComparison.OrdinalIgnoreCase)
                    && (rel.Length == "artifacts".Length
                        || rel["artifacts".Length] is '/' or '\\'))
                {
                    changed();
                }
            }

            watcher = new FileSystemWatcher(filer)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName,
            };
            watcher.Created += (_, e) => MaybeChanged(e.FullPath);
            watcher.Deleted += (_, e) => MaybeChanged(e.FullPath);
            // Both names are checked, so a move into or out of artifacts signals.
            watcher.Renamed += (_, e) =>
            {
                MaybeChanged(e.FullPath);
                MaybeChanged(e.OldFullPath);
            };
            watcher.EnableRaisingEvents = true;
            return watcher;
        }
        catch (Exception ex) when (ex is ArgumentException
            or IOException
            or UnauthorizedAccessException
            or PlatformNotSupportedException)
        {
            LogUnwatchable(log, ex);
            watcher?.Dispose();
            return null!;
        }
    }

    internal static async IAsyncEnumerable<FolderChanged> Coalesce(
        System.Threading.Channels.ChannelReader<bool> signals,
        string path,
        TimeSpan quiet,
        TimeSpan max,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // Waits for the first signal of a burst. Cancellation ends the loop by throwing rather
        // than by returning false.
        while (await signals.WaitToReadAsync(ct))
        {
            // Drains the channel so the signal that started the burst is consumed.
            while (signals.TryRead(out _)) { }

            // Holds the burst's start time, not a deadline; the remaining time is derived from it.
            var deadline = System.Diagnostics.Stopwatch.GetTimestamp();
            while (true)
            {
                var remaining = max - System.Diagnostics.Stopwatch.GetElapsedTime(deadline);
                if (remaining <= TimeSpan.Zero)
                {
                    break;
                }

                var readTask = signals.WaitToReadAsync(ct).AsTask();
                // Races the next signal against the quiet window, clipped to the remaining time. A
                // lone signal emits after 300 ms. Signals every 100 ms keep winning until 2 s have
                // passed, then one event is emitted.
                var winner = await Task.WhenAny(readTask, Task.Delay(quiet < remaining ? quiet : remaining, ct));
                if (winner != readTask)
                {
                    break;
                }
                if (!await readTask)
                {
                    break;
                }
                while (signals.TryRead(out _)) { }
            }

            // One event per burst, always carrying the watched folder's path.
            yield return new FolderChanged(path);
        }
    }

    [LoggerMessage(Level = LogLevel.Debug, Message = "Folder watch lost events or its folder; asking the window to refresh")]
    private static partial void LogWatchError(ILogger logger);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Folder cannot be watched; the stream stays quiet")]
    private static partial void LogUnwatchable(ILogger logger, Exception exception);
}
