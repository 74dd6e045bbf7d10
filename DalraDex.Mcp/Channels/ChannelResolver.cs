using System.Text.Json;
using DesktopHost.Files;
using Microsoft.Extensions.Logging;

namespace DalraDex.Mcp.Channels;

/// <summary>
/// Resolves the message channel that owns a currentPath by walking up from the
/// path looking for <c>.filer/channel.json</c>.
/// </summary>
/// <remarks>
/// The default channel absorbs anything that has no marker, so the helper
/// is a pure manifest reader: no I/O beyond a tiny JSON read per level,
/// and no write side effects.
/// </remarks>
public sealed partial class ChannelResolver
{
    private readonly ILogger<ChannelResolver> _logger;

    /// <summary>
    /// The fixed channel ID for the default (system) channel.
    /// </summary>
    public const string DefaultChannelId = "default";

    /// <summary>
    /// Maximum number of directory levels to walk up before falling back to default.
    /// </summary>
    private const int MaxDepth = 50;

    public ChannelResolver(ILogger<ChannelResolver> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Walks up from <paramref name="currentPath"/> until it finds a
    /// <c>.filer/channel.json</c> with a channelId or hits the filesystem root.
    /// Markers that are unreadable or carry no channelId are skipped. Returns the
    /// <c>channelId</c> from the marker, or <see cref="DefaultChannelId"/> when
    /// none is found.
    /// </summary>
    public string Resolve(string currentPath)
    {
        // A null, empty or whitespace path resolves to the default channel without touching the
        // disk.
        if (string.IsNullOrWhiteSpace(currentPath))
        {
            return DefaultChannelId;
        }

        var dir = new DirectoryInfo(currentPath);
        // The walk ends at the root, where Parent is null, or after MaxDepth levels. A marker more
        // than 50 levels above the start is never reached, and the path resolves to the default
        // channel.
        for (var depth = 0; dir is not null && depth < MaxDepth; dir = dir.Parent, depth++)
        {
            var markerPath = Path.Combine(dir.FullName, ".filer", "channel.json");
            try
            {
                var json = AtomicFile.ReadAllTextSharedIfExists(markerPath);
                if (json is not null)
                {
                    using var doc = JsonDocument.Parse(json);
                    // A marker with no channelId, or an empty one, does not stop the walk. A
                    // channelId that is not a string makes GetString throw, which the general
                    // catch logs before moving on to the parent.
                    if (doc.RootElement.TryGetProperty("channelId", out var prop) &&
                        prop.GetString() is { Length: > 0 } channelId)
                    {
                        return channelId;
                    }
                }
            }
            catch (JsonException)
            {
                // The walk continues to the parent after logging.
                LogCorruptedChannelJson(_logger, markerPath);
            }
            catch (Exception ex) when (ex is not JsonException)
            {
                // Per-folder failures fall through to the parent.
                LogChannelJsonReadError(_logger, markerPath, ex);
            }
        }

        return DefaultChannelId;
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "Corrupted channel.json at {FilePath}, falling back to default channel")]
    private static partial void LogCorruptedChannelJson(ILogger logger, string filePath);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to read channel.json at {FilePath}, continuing parent walk")]
    private static partial void LogChannelJsonReadError(ILogger logger, string filePath, Exception ex);
}
