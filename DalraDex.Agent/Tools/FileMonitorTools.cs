/*
 * Exposes directory watching as callable tools that each return a plain text result, and keeps
 * every active watch in a dictionary keyed by a generated monitor ID. StartMonitor checks the path
 * and the monitor cap, then starts a MonitorSession and stores it. GetMonitorEvents, ListMonitors
 * and StopMonitor look sessions up by that ID. Each session wraps a FileSystemWatcher whose
 * handlers push FileChangeEvent records into a bounded queue.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Text.Json;
using DalraDex.Agent.Options;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DalraDex.Agent.Tools;

public sealed partial class FileMonitorTools : IDisposable
{
    /// <summary>
    /// Holds the live sessions; StopMonitor removes and disposes them, and Dispose disposes all of
    /// them.
    /// </summary>
    private readonly ConcurrentDictionary<string, MonitorSession> _monitors = new();
    private readonly FilerMonitorOptions _options;
    private readonly ILogger<FileMonitorTools> _logger;
    /// <summary>
    /// Only ever incremented, so IDs are not reused after a monitor stops.
    /// </summary>
    private int _monitorCounter;

    public FileMonitorTools(IOptions<FilerMonitorOptions> options, ILogger<FileMonitorTools> logger)
    {
        _options = options.Value;
        _logger = logger;
    }

    [Description("Start monitoring a directory for file changes (create, modify, delete, rename). Returns a monitor ID to use with StopMonitor and GetMonitorEvents.")]
    public Task<string> StartMonitor([Description("Absolute path to the directory to monitor")] string directoryPath, [Description("File filter pattern (e.g., '*.cs', '*.*'). Default: all files")] string filter = "*.*", [Description("Whether to monitor subdirectories recursively")] bool recursive = true)
    {
        // A non-null refusal message goes back to the caller unchanged; otherwise fullPath is the
        // path the rest of the method uses.
        var validated = DenylistedPath.Refusal(directoryPath, out var fullPath);
        if (validated != null)
        {
            return Task.FromResult(validated);
        }

        if (!Directory.Exists(fullPath))
        {
            return Task.FromResult($"Error: Directory not found: {directoryPath}");
        }

        // The cap counts stored sessions, so stopping a monitor frees a slot.
        if (_monitors.Count >= _options.MaxConcurrentMonitors)
        {
            return Task.FromResult($"Error: Maximum concurrent monitors ({_options.MaxConcurrentMonitors}) reached. Stop an existing monitor first.");
        }

        // The first monitor gets "mon-1", the next "mon-2", and so on.
        var monitorId = $"mon-{Interlocked.Increment(ref _monitorCounter)}";
        var session = new MonitorSession(fullPath, filter, recursive, _options.MaxEventsPerMonitor);

        try
        {
            // The session is stored only after Start succeeds, so a failed watcher never appears
            // under an ID.
            session.Start();
            _monitors[monitorId] = session;
            LogMonitorStarted(_logger, monitorId, fullPath);
            return Task.FromResult($"Monitor '{monitorId}' started for '{directoryPath}' (filter: {filter}, recursive: {recursive})");
        }
        catch (Exception ex)
        {
            // Disposes whatever watcher Start created before it threw.
            session.Dispose();
            return Task.FromResult($"Error starting monitor: {ex.Message}");
        }
    }

    [Description("Stop a file monitor and return its final event count.")]
    public Task<string> StopMonitor([Description("Monitor ID returned by StartMonitor")] string monitorId)
    {
        if (!_monitors.TryRemove(monitorId, out var session))
        {
            return Task.FromResult($"Error: Monitor '{monitorId}' not found");
        }

        // The count is read before disposal and includes events that were later trimmed from the
        // queue.
        var totalEvents = session.EventCount;
        session.Dispose();

        LogMonitorStopped(_logger, monitorId, totalEvents);

        return Task.FromResult($"Monitor '{monitorId}' stopped. Total events captured: {totalEvents}");
    }

    [Description("Get recent file change events from a monitor. Returns events as a formatted list.")]
    public Task<string> GetMonitorEvents([Description("Monitor ID returned by StartMonitor")] string monitorId, [Description("Maximum number of recent events to return")] int limit = 50)
    {
        if (!_monitors.TryGetValue(monitorId, out var session))
        {
            return Task.FromResult($"Error: Monitor '{monitorId}' not found");
        }

        // The result is empty when nothing was recorded, and also when limit is zero or negative,
        // because Take then yields nothing.
        var events = session.GetRecentEvents(limit);
        if (events.Count == 0)
        {
            return Task.FromResult($"No events captured yet for monitor '{monitorId}'.");
        }

        // Uses compact camelCase JSON, so each event fits on one line of the output.
        var formatted = events.Select(e => JsonSerializer.Serialize(e, s_jsonOptions));
        return Task.FromResult($"Events for '{monitorId}' ({events.Count} of {session.EventCount} total):\n{string.Join("\n", formatted)}");
    }

    [Description("List all active file monitors with their status.")]
    public Task<string> ListMonitors()
    {
        if (_monitors.IsEmpty)
        {
            return Task.FromResult("No active monitors.");
        }

        // Each line shows the ID, the directory, the filter and the running event count.
        var lines = _monitors.Select(kv => $"  {kv.Key}: {kv.Value.DirectoryPath} (filter: {kv.Value.Filter}, events: {kv.Value.EventCount})");
        return Task.FromResult($"Active monitors:\n{string.Join("\n", lines)}");
    }

    public void Dispose()
    {
        // Every session's watcher is released before the dictionary is emptied.
        foreach (var kv in _monitors)
        {
            kv.Value.Dispose();
        }
        _monitors.Clear();
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Monitor started: {MonitorId} -> {Path}")]
    private static partial void LogMonitorStarted(ILogger logger, string monitorId, string path);

    [LoggerMessage(Level = LogLevel.Information, Message = "Monitor stopped: {MonitorId} ({EventCount} events)")]
    private static partial void LogMonitorStopped(ILogger logger, string monitorId, int eventCount);

    /// <summary>
    /// Shared by every GetMonitorEvents call.
    /// </summary>
    private static readonly JsonSerializerOptions s_jsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };
}

/// <summary>
/// One watched directory together with a bounded, oldest-first buffer of its change events.
/// </summary>
internal sealed class MonitorSession : IDisposable
{
    private readonly ConcurrentQueue<FileChangeEvent> _events = new();
    private FileSystemWatcher? _watcher;
    private readonly int _maxEvents;
    /// <summary>
    /// The total of all recorded events, kept separately because the queue drops old entries.
    /// </summary>
    private int _eventCount;

    public string DirectoryPath { get; }
    public string Filter { get; }
    public bool Recursive { get; }
    public int EventCount => _eventCount;

    public MonitorSession(string directoryPath, string filter, bool recursive, int maxEvents)
    {
        DirectoryPath = directoryPath;
        Filter = filter;
        Recursive = recursive;
        _maxEvents = maxEvents;
    }

    public void Start()
    {
        // Watches file and directory names and last-write times, in subdirectories too when
        // Recursive is set.
        _watcher = new FileSystemWatcher(DirectoryPath)
        {
            IncludeSubdirectories = Recursive,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite
        };

        // Adds each pattern produced from Filter to the watcher's filter list.
        foreach (var pattern in DalraDex.IO.FilePatternList.Patterns(Filter))
        {
            _watcher.Filters.Add(pattern);
        }

        _watcher.EnableRaisingEvents = true;

        // Each handler tags the event with a lowercase type name. Only renames carry the old path
        // and name.
        _watcher.Created += (_, e) => RecordEvent("created", e.FullPath, e.Name);
        _watcher.Changed += (_, e) => RecordEvent("changed", e.FullPath, e.Name);
        _watcher.Deleted += (_, e) => RecordEvent("deleted", e.FullPath, e.Name);
        _watcher.Renamed += (_, e) => RecordEvent("renamed", e.FullPath, e.Name, e.OldFullPath, e.OldName);
    }

    /// <summary>
    /// Returns the newest limit events in oldest-to-newest order. For queued events 1..5 with limit
    /// 2, the reversed sequence 5,4,3,2,1 gives 5,4, and the second reverse turns that into 4,5.
    /// </summary>
    public IReadOnlyList<FileChangeEvent> GetRecentEvents(int limit)
        => _events.Reverse().Take(limit).Reverse().ToList();

    private void RecordEvent(string type, string path, string? name, string? oldPath = null, string? oldName = null)
    {
        // Drops the oldest events until there is room, so after the enqueue the queue holds at
        // most _maxEvents entries. With a limit of 3 and three queued, one is dequeued first.
        while (_events.Count >= _maxEvents)
        {
            _events.TryDequeue(out _);
        }

        // Falls back to the file name taken from the full path when the watcher supplies no name.
        _events.Enqueue(new FileChangeEvent
        {
            Type = type,
            Path = path,
            Name = name ?? Path.GetFileName(path),
            OldPath = oldPath,
            OldName = oldName,
            Timestamp = DateTimeOffset.UtcNow
        });

        // Keeps counting after the queue starts trimming, so EventCount can be larger than the
        // number of events held.
        Interlocked.Increment(ref _eventCount);
    }

    /// <summary>
    /// The watcher is set to null, so a second Dispose does nothing.
    /// </summary>
    public void Dispose()
    {
        if (_watcher is not null)
        {
            // Stops raising events before disposing, so no handler keeps recording into the
            // session.
            _watcher.EnableRaisingEvents = false;
            _watcher.Dispose();
            _watcher = null;
        }
    }
}

/// <summary>
/// One recorded change, serialized as a JSON line by GetMonitorEvents.
/// </summary>
internal sealed class FileChangeEvent
{
    public string Type { get; init; } = string.Empty;
    public string Path { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// Both old-path fields stay null except on "renamed" events.
    /// </summary>
    public string? OldPath { get; init; }
    public string? OldName { get; init; }
    public DateTimeOffset Timestamp { get; init; }
}
