/*
 * Keeps the channel registry in one index.json file under the channels base path. Each mutating
 * method takes the semaphore, loads the whole file, changes the dictionary and writes it back
 * through AtomicFile, so there is no in-memory copy. Read-only methods load the file without
 * taking the lock. RecordMissingAsync and MarkPresentAsync together track how many polls in a row
 * a channel folder was missing. They soft-disable the channel at a threshold and re-enable it when
 * it is seen again.
 */
using System.Text.Json;
using DesktopHost.Files;
using Microsoft.Extensions.Options;

namespace DalraDex.Mcp.Channels;

public sealed partial class ChannelRegistry : IDisposable
{
    private Microsoft.Extensions.Logging.ILogger<ChannelRegistry> _logger;
    private readonly ChannelOptions _opts;
    private readonly string _indexPath;
    /// <summary>
    /// The count of one serialises the load-modify-save sequences in this instance, so two
    /// concurrent writers cannot overwrite each other's change.
    /// </summary>
    private readonly SemaphoreSlim _lock;

    /// <summary>
    /// The same options are used for reading and writing, so the naming policy must match the files
    /// already on disk.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public ChannelRegistry(IOptions<ChannelOptions> opts, Microsoft.Extensions.Logging.ILogger<ChannelRegistry> logger)
    {
        _logger = logger;
        _opts = opts.Value;
        _indexPath = Path.Combine(opts.Value.ChannelsBasePath, "index.json");
        _lock = new SemaphoreSlim(1, 1);
    }

    public async Task RegisterAsync(string channelId, string path, string name)
    {
        await _lock.WaitAsync();
        try
        {
            var channels = await LoadIndexAsync();
            // Re-registering an existing id replaces the entry, which resets RegisteredAt to now
            // and clears ConsecutiveMissing and Disabled. Id lookups in this dictionary are
            // case-sensitive.
            channels[channelId] = new ChannelEntry(channelId, path, name, DateTimeOffset.UtcNow);
            await SaveIndexAsync(channels);
            LogChannelRegistered(_logger, channelId, path);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task UnregisterAsync(string channelId)
    {
        await _lock.WaitAsync();
        try
        {
            var channels = await LoadIndexAsync();
            // Removing an unknown id is a no-op, but the file is still rewritten and the removal
            // is still logged.
            channels.Remove(channelId);
            await SaveIndexAsync(channels);
            LogChannelUnregistered(_logger, channelId);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<ChannelEntry?> GetAsync(string channelId)
    {
        var channels = await LoadIndexAsync();
        return channels.GetValueOrDefault(channelId);
    }

    public async Task<ChannelEntry?> FindByPathAsync(string folderPath)
    {
        // Both sides are normalised the same way before an ordinal case-insensitive compare. For
        // example, "C:\Data\" and "c:/data" both become "C:/Data" or "c:/data" and then match. If
        // several entries match, the first one is returned.
        var normalized = folderPath.Replace('\\', '/').TrimEnd('/');
        var channels = await LoadIndexAsync();
        return channels.Values.FirstOrDefault(e =>
            e.Path.Replace('\\', '/').TrimEnd('/').Equals(normalized, StringComparison.OrdinalIgnoreCase));
    }

    public async Task<Dictionary<string, ChannelEntry>> ListAllAsync()
    {
        return await LoadIndexAsync();
    }

    /// <summary>
    /// Records one consecutive missing poll for <paramref name="channelId"/>.
    /// Soft-disables the channel (the registry entry is preserved) once
    /// ConsecutiveMissing reaches the threshold. A later MarkPresentAsync
    /// clears both fields — enable-on-return.
    /// </summary>
    /// <returns>
    /// (ConsecutiveMissing, JustDisabled). JustDisabled is true exactly once
    /// per disable transition.
    /// </returns>
    public async Task<ChannelMissingResult> RecordMissingAsync(string channelId, int softDisableThreshold = 3)
    {
        await _lock.WaitAsync();
        try
        {
            var channels = await LoadIndexAsync();
            if (!channels.TryGetValue(channelId, out var entry))
            {
                // An unknown id returns (0, false) without writing the file.
                return new ChannelMissingResult(0, false);
            }

            var wasDisabled = entry.Disabled;
            var count = entry.ConsecutiveMissing + 1;
            // With the default threshold of 3, misses one and two leave the channel enabled. The
            // third miss disables it and reports JustDisabled true. A fourth miss reports (4,
            // false) because wasDisabled is already set. A threshold of 1 or less disables on the
            // first miss.
            var disabled = wasDisabled || count >= softDisableThreshold;
            channels[channelId] = entry with { ConsecutiveMissing = count, Disabled = disabled };
            await SaveIndexAsync(channels);

            return new ChannelMissingResult(count, JustDisabled: !wasDisabled && disabled);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<bool> MarkPresentAsync(string channelId)
    {
        await _lock.WaitAsync();
        try
        {
            var channels = await LoadIndexAsync();
            if (!channels.TryGetValue(channelId, out var entry))
            {
                return false;
            }

            // Nothing is written when there is nothing to reset, so true means the file actually
            // changed.
            if (entry.ConsecutiveMissing == 0 && !entry.Disabled)
            {
                return false;
            }

            channels[channelId] = entry with { ConsecutiveMissing = 0, Disabled = false };
            await SaveIndexAsync(channels);
            return true;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Always includes "default".
    /// </summary>
    public async Task<HashSet<string>> GetRegisteredChannelIdsAsync()
    {
        var channels = await LoadIndexAsync();
        // The set is case-insensitive, so an index key "Default" makes the Add below a no-op.
        var ids = new HashSet<string>(channels.Keys, StringComparer.OrdinalIgnoreCase);
        ids.Add("default");
        return ids;
    }

    /// <summary>
    /// The result is {ChannelsBasePath}/{channelId}/sessions, built from the id as given.
    /// </summary>
    public string GetSessionsPath(string channelId)
        => Path.Combine(_opts.ChannelsBasePath, channelId, "sessions");

    public void EnsureSessionsDirectory(string channelId)
    {
        Directory.CreateDirectory(GetSessionsPath(channelId));
    }

    public void Dispose()
    {
        _lock.Dispose();
    }

    private async Task<Dictionary<string, ChannelEntry>> LoadIndexAsync()
    {
        var json = await AtomicFile.ReadAllTextSharedIfExistsAsync(_indexPath);
        if (json is null)
        {
            // A missing index file reads as an empty registry, and so does a JSON document that is
            // literally null.
            return [];
        }
        var doc = JsonSerializer.Deserialize<IndexDocument>(json, JsonOpts);
        return doc?.Channels ?? [];
    }

    private async Task SaveIndexAsync(Dictionary<string, ChannelEntry> channels)
    {
        // The base folder is created on first save, so registering works before the folder exists.
        Directory.CreateDirectory(Path.GetDirectoryName(_indexPath)!);
        var doc = new IndexDocument { Channels = channels };
        await AtomicFile.WriteAllTextAsync(_indexPath, JsonSerializer.Serialize(doc, JsonOpts));
    }

    public record ChannelEntry(
        string ChannelId,
        string Path,
        string Name,
        DateTimeOffset RegisteredAt,
        int ConsecutiveMissing = 0,
        bool Disabled = false);

    public readonly record struct ChannelMissingResult(int ConsecutiveMissing, bool JustDisabled);

    private sealed record IndexDocument
    {
        public Dictionary<string, ChannelEntry> Channels { get; init; } = [];
    }

    [Microsoft.Extensions.Logging.LoggerMessage(Level = Microsoft.Extensions.Logging.LogLevel.Information, Message = "Channel registered: {ChannelId} -> {Path}")]
    private static partial void LogChannelRegistered(Microsoft.Extensions.Logging.ILogger logger, string channelId, string path);

    [Microsoft.Extensions.Logging.LoggerMessage(Level = Microsoft.Extensions.Logging.LogLevel.Information, Message = "Channel unregistered: {ChannelId}")]
    private static partial void LogChannelUnregistered(Microsoft.Extensions.Logging.ILogger logger, string channelId);

    [Microsoft.Extensions.Logging.LoggerMessage(Level = Microsoft.Extensions.Logging.LogLevel.Information, Message = "Channel {ChannelId} renamed to {Name}")]
    private static partial void LogChannelRenamed(Microsoft.Extensions.Logging.ILogger logger, string channelId, string name);
}
