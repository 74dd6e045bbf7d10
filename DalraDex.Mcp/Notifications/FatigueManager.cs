/*
 * Gates file-change notifications on their way to the dispatch callback. Enqueue checks local time
 * against the quiet-hours entries: inside quiet hours a notification waits in a list until
 * FlushDigestAsync drains it, merges it per agent and sends it; otherwise it joins a per-agent
 * batch whose one-shot timer sends the merged result BatchWindowMs later. Both paths end in
 * DispatchIfAllowedAsync, which enforces a minimum gap between sends and a sliding one-hour cap. A
 * notification that fails either check is discarded, not retried. Separate locks guard the batch,
 * rate-limit and quiet-hours state.
 */
namespace DalraDex.Mcp.Notifications;

public sealed class NotificationSettings
{
    public RateLimitSettings RateLimit
    {
        get;
        set;
    } = new();
    public List<QuietHoursEntry> QuietHours
    {
        get;
        set;
    } = [];
    public int BatchWindowMs
    {
        get;
        set;
    } = 10000;
    public ToastMuteSettings MuteToast
    {
        get;
        set;
    } = new();
    public DesktopMuteSettings MuteDesktop
    {
        get;
        set;
    } = new();
}

public sealed class ToastMuteSettings
{
    public bool Hitl
    {
        get;
        set;
    }
    public bool Execution
    {
        get;
        set;
    }
    public bool FileChange
    {
        get;
        set;
    }
}

public sealed class DesktopMuteSettings
{
    public bool Failed
    {
        get;
        set;
    }
    public bool Completed
    {
        get;
        set;
    } = true;
    public bool FileChange
    {
        get;
        set;
    } = true;
}

public sealed class RateLimitSettings
{
    public int MinIntervalMs
    {
        get;
        set;
    } = 60000;
    public int MaxPerHour
    {
        get;
        set;
    } = 20;
}

public sealed class QuietHoursEntry
{
    public List<int> Days
    {
        get;
        set;
    } = []; // 0=Sun .. 6=Sat; empty = every day
    /// <summary>
    /// Parsed by ParseTime as hours and minutes; a Start later than End marks an overnight range.
    /// </summary>
    public string Start
    {
        get;
        set;
    } = "22:00";
    public string End
    {
        get;
        set;
    } = "08:00";
}

public sealed class FatigueManager : IDisposable
{
    private readonly NotificationSettings _settings;
    private readonly Func<FileChangeNotification, Task> _dispatch;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Keyed by AgentId; holds the pending merged notification while its timer runs, and an entry
    /// here is always added and removed together with its timer in _batchTimers.
    /// </summary>
    private readonly Dictionary<string, FileChangeNotification> _batchBuffer = [];
    private readonly Dictionary<string, Timer> _batchTimers = [];
    private readonly object _batchLock = new();
    /// <summary>
    /// MinValue means nothing has been dispatched yet, so the first dispatch skips the
    /// minimum-interval check.
    /// </summary>
    private DateTimeOffset _lastDispatchedAt = DateTimeOffset.MinValue;
    /// <summary>
    /// UTC times of accepted dispatches, oldest first; entries older than one hour are pruned on
    /// each dispatch attempt.
    /// </summary>
    private readonly Queue<DateTimeOffset> _hourlyWindow = new();
    private readonly object _rateLock = new();
    private readonly List<FileChangeNotification> _quietQueue = [];
    private readonly object _quietLock = new();
    private bool _disposed;

    public FatigueManager(NotificationSettings settings,
                          Func<FileChangeNotification, Task> dispatch,
                          TimeProvider? timeProvider = null)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _dispatch = dispatch ?? throw new ArgumentNullException(nameof(dispatch));
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>Whether there are queued notifications held back by quiet hours.</summary>
    public bool HasQueuedDigest
    {
        get
        {
            lock (_quietLock)
                return _quietQueue.Count > 0;
        }
    }

    /// <summary>Accept a notification from the detector. May batch or buffer per quiet hours.</summary>
    public void Enqueue(FileChangeNotification notification)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Local time, because quiet hours are wall-clock times. A batch started before quiet hours
        // still dispatches when its timer fires, since quiet hours are checked only here.
        var localNow = _timeProvider.GetLocalNow();
        if (IsQuietNow(localNow))
        {
            lock (_quietLock)
                _quietQueue.Add(notification);
            return;
        }

        AddToBatch(notification);
    }

    /// <summary>
    /// Called at quiet-hours end to dispatch the buffered queue as one digest
    /// (never as a burst: even the digest goes through the rate/hourly gate).
    /// </summary>
    public async Task FlushDigestAsync()
    {
        List<FileChangeNotification> drained;
        lock (_quietLock)
        {
            if (_quietQueue.Count == 0)
                return;
            // Copy and clear under the lock, so notifications enqueued while the awaits below run
            // land in the next digest rather than being lost or sent twice.
            drained = [.. _quietQueue];
            _quietQueue.Clear();
        }
        if (drained.Count == 0)
            return;

        // Merge per agent so the digest toast names one folder per agent rather than one
        // "X files changed" line per individual watcher notification accepted during the window.
        var byAgent = drained.GroupBy(n => n.AgentId);
        // Each agent's digest is a separate dispatch through the rate gate: with MinIntervalMs
        // 60000 and two agents queued, the second digest arrives well under a minute after the
        // first and is discarded.
        foreach (var group in byAgent)
        {
            var merged = MergeNotifications([.. group], isDigest: true);
            await DispatchIfAllowedAsync(merged);
        }
    }

    private void AddToBatch(FileChangeNotification notification)
    {
        lock (_batchLock)
        {
            var key = notification.AgentId; // one active notification per agent at a time
            // Later notifications merge into the buffered one without restarting the timer, so the
            // window counts from the first: with BatchWindowMs 10000, notifications at 0 s and 7 s
            // both go out at 10 s.
            if (_batchBuffer.TryGetValue(key, out var existing))
            {
                _batchBuffer[key] = MergeTwo(existing, notification);
                return;
            }

            _batchBuffer[key] = notification;
            // Due time BatchWindowMs with period Infinite makes it fire once; the agent key
            // travels as the timer state.
            var timer = new Timer(OnBatchTimerElapsed, key, _settings.BatchWindowMs, Timeout.Infinite);
            _batchTimers[key] = timer;
        }
    }

    private void OnBatchTimerElapsed(object? state)
    {
        var key = (string)state!;
        FileChangeNotification? notification = null;
        lock (_batchLock)
        {
            // Removing buffer entry and timer together means the next notification for this agent
            // starts a fresh batch and timer.
            if (_batchBuffer.TryGetValue(key, out notification))
                _batchBuffer.Remove(key);
            if (_batchTimers.TryGetValue(key, out var timer))
            {
                _batchTimers.Remove(key);
                timer.Dispose();
            }
        }
        if (notification is not null)
            _ = DispatchIfAllowedAsync(notification);
    }

    private async Task DispatchIfAllowedAsync(FileChangeNotification notification)
    {
        lock (_rateLock)
        {
            var now = _timeProvider.GetUtcNow();
            var minInterval = TimeSpan.FromMilliseconds(_settings.RateLimit.MinIntervalMs);
            var oneHourAgo = now.AddHours(-1);
            while (_hourlyWindow.Count > 0 && _hourlyWindow.Peek() < oneHourAgo)
                _hourlyWindow.Dequeue();
            // Example: last dispatch at 12:00:00, MinIntervalMs 60000, attempt at 12:00:30 gives
            // 30 s < 60 s, so the notification is dropped.
            if (_lastDispatchedAt != DateTimeOffset.MinValue && now - _lastDispatchedAt < minInterval)
                return;
            // With MaxPerHour 20, a 21st dispatch within the same hour is dropped until the oldest
            // entry ages out.
            if (_hourlyWindow.Count >= _settings.RateLimit.MaxPerHour)
                return;
            // The slot is recorded under the lock before dispatching, so concurrent callers see it
            // and a dispatch that then throws still counts.
            _lastDispatchedAt = now;
            _hourlyWindow.Enqueue(now);
        }

        // Awaited outside the lock so a slow dispatch does not block other callers at the gate.
        await _dispatch(notification);
    }

    private bool IsQuietNow(DateTimeOffset now)
    {
        foreach (var entry in _settings.QuietHours)
        {
            if (IsInQuietEntry(now, entry))
                return true;
        }
        return false;
    }

    private static bool IsInQuietEntry(DateTimeOffset now, QuietHoursEntry entry)
    {
        // DayOfWeek numbers Sunday as 0, matching Days. The day filter uses the current day, so
        // Days=[5] with 22:00-08:00 covers Friday 00:00-08:00 and 22:00-24:00, not Saturday
        // morning.
        var dayOfWeek = (int)now.DayOfWeek;
        if (entry.Days.Count > 0 && !entry.Days.Contains(dayOfWeek))
            return false;
        var startMinutes = ParseTime(entry.Start);
        var endMinutes = ParseTime(entry.End);
        var nowMinutes = now.TimeOfDay;

        // Equal Start and End take this branch and can never match, so such an entry is never
        // quiet.
        if (startMinutes <= endMinutes)
            // Same-day range (e.g. 22:00-23:00)
            return nowMinutes >= startMinutes && nowMinutes < endMinutes;
        // Overnight range (e.g. 22:00-08:00)
        return nowMinutes >= startMinutes || nowMinutes < endMinutes;
    }

    private static TimeSpan ParseTime(string hhmm)
    {
        // Seconds are not read; "22:30" becomes 22 h 30 min. A string without a colon or with
        // non-numeric parts throws, and the exception leaves Enqueue.
        var parts = hhmm.Split(':');
        return new TimeSpan(int.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture),
            int.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture), 0);
    }

    /// <summary>
    /// Folder metadata and Summary come from a, the buffered notification; changes keep arrival
    /// order and the earlier timestamp wins.
    /// </summary>
    private static FileChangeNotification MergeTwo(FileChangeNotification a, FileChangeNotification b)
    {
        var mergedChanges = a.Changes.Concat(b.Changes).ToList();
        return new FileChangeNotification
        {
            AgentId = a.AgentId,
            ChannelId = a.ChannelId,
            FolderPath = a.FolderPath,
            FolderDisplayName = a.FolderDisplayName,
            Changes = mergedChanges,
            Summary = a.Summary,
            Timestamp = a.Timestamp < b.Timestamp ? a.Timestamp : b.Timestamp,
            IsDigest = a.IsDigest || b.IsDigest,
            PluginAllowList = a.PluginAllowList
        };
    }

    /// <summary>
    /// Callers pass non-empty lists (GroupBy groups are never empty); metadata comes from the first
    /// element, changes from all, timestamp is the earliest.
    /// </summary>
    private static FileChangeNotification MergeNotifications(List<FileChangeNotification> notifications, bool isDigest)
    {
        var first = notifications[0];
        var allChanges = notifications.SelectMany(n => n.Changes).ToList();
        return new FileChangeNotification
        {
            AgentId = first.AgentId,
            ChannelId = first.ChannelId,
            FolderPath = first.FolderPath,
            FolderDisplayName = first.FolderDisplayName,
            Changes = allChanges,
            Summary = first.Summary,
            Timestamp = notifications.Min(n => n.Timestamp),
            IsDigest = isDigest,
            PluginAllowList = first.PluginAllowList
        };
    }

    public void Dispose()
    {
        // Pending batch notifications are discarded without dispatch; the quiet-hours list is left
        // as is.
        if (_disposed) return;
        _disposed = true;
        lock (_batchLock)
        {
            foreach (var timer in _batchTimers.Values)
                timer.Dispose();
            _batchTimers.Clear();
            _batchBuffer.Clear();
        }
    }
}
