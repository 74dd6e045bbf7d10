/*
 * Works out which drive letters should be indexed: on Windows, the drive of the user profile, then
 * the drive of each enabled channel folder from the channel registry. The registry is re-read on
 * every call, so changes to it show up on the next call without any caching here. The letters are
 * de-duplicated and sorted before being wrapped in an IndexRoots value. An information log is
 * written only when the resolved letters or the channel count differ from the last logged pair, so
 * repeated polling does not flood the log.
 */
using DalraDex.Search;
using Microsoft.Extensions.Logging;

namespace DalraDex.Mcp.Channels;

/// <summary>
/// Channel-aware <see cref="IIndexRootProvider"/>. Returns a set of drive
/// letters: on Windows, the drive that holds the user profile, PLUS the
/// drive letter of every registered channel folder that is not disabled.
/// </summary>
public sealed partial class ChannelAwareIndexRootProvider : IIndexRootProvider
{
    private readonly ChannelRegistry _registry;
    private readonly Microsoft.Extensions.Logging.ILogger<ChannelAwareIndexRootProvider> _logger;
    /// <summary>
    /// Holds the last "letters|count" key that was logged, so an unchanged result is not logged
    /// again.
    /// </summary>
    private string? _lastLoggedKey;

    public ChannelAwareIndexRootProvider(
        ChannelRegistry registry,
        Microsoft.Extensions.Logging.ILogger<ChannelAwareIndexRootProvider> logger)
    {
        _registry = registry;
        _logger = logger;
    }

    public async Task<IndexRoots> GetRootsAsync(CancellationToken ct = default)
    {
        // A SortedSet drops duplicates and keeps the letters in order, e.g. profile C plus
        // channels on D and C gives [C, D].
        var letters = new SortedSet<char>();

        // Pin the user-profile drive.
        if (OperatingSystem.IsWindows())
        {
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (IndexRootHelpers.TryGetDriveLetter(profile, out var c))
            {
                letters.Add(c);
            }
        }

        var channels = await _registry.ListAllAsync().ConfigureAwait(false);
        foreach (var entry in channels.Values)
        {
            if (entry.Disabled) continue;
            // Channel paths with no drive letter are skipped, not rejected.
            if (IndexRootHelpers.TryGetDriveLetter(entry.Path, out var ch))
            {
                letters.Add(ch);
            }
        }

        // Off Windows, this branch is hit when no enabled channel path has a drive letter.
        if (letters.Count == 0)
        {
            return IndexRoots.Empty;
        }

        var result = new IndexRoots(letters.ToList(), Array.Empty<string>());

        // The guard avoids building the key string when information logging is off.
        if (_logger.IsEnabled(LogLevel.Information))
        {
            var letterList = string.Join(",", result.DriveLetters);
            // The count includes disabled channels. Registering or disabling a channel on an
            // already-listed drive therefore still changes the key and logs once.
            var key = $"{letterList}|{channels.Count}";
            if (key != _lastLoggedKey)
            {
                _lastLoggedKey = key;
                LogResolved(_logger, letterList, channels.Count);
            }
        }

        return result;
    }

    [Microsoft.Extensions.Logging.LoggerMessage(
        Level = Microsoft.Extensions.Logging.LogLevel.Information,
        Message = "Channel-aware index roots: drives=[{DriveLetters}] channelCount={ChannelCount}")]
    private static partial void LogResolved(
        Microsoft.Extensions.Logging.ILogger logger,
        string driveLetters,
        int channelCount);
}
