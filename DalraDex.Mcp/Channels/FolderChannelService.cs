using System.Text.Json;
using System.Text.Json.Nodes;
using DesktopHost.Files;
using DalraDex.Mcp.Sessions;
using Microsoft.Extensions.Logging;

namespace DalraDex.Mcp.Channels;

/// <summary>
/// Creates and removes a folder's message channel.
/// A folder's channel is kept in its <c>.filer/channel.json</c> file and registered in the channel registry.
/// </summary>
public sealed partial class FolderChannelService
{
    private readonly ChannelRegistry _registry;
    private readonly IPluginHookNotifier _hooks;
    private readonly ILogger<FolderChannelService> _logger;

    internal const string ChannelFileName = "channel.json";

    public FolderChannelService(ChannelRegistry registry, IPluginHookNotifier hooks, ILogger<FolderChannelService> logger)
    {
        _registry = registry;
        _hooks = hooks;
        _logger = logger;
    }

    /// <summary>
    /// Gives a folder its channel if it has none and (re)registers the folder.
    /// A folder that already has a channel keeps its channelId, so its message history stays reachable.
    /// Returns the channelId.
    /// </summary>
    public async Task<string> EnsureAsync(string folderPath, string name, CancellationToken ct = default)
    {
        // A missing file, broken JSON, or an empty or absent channelId all lead to a new ID. The
        // manifest is then rewritten, replacing whatever the old file held.
        var channelId = ReadChannelId(folderPath);
        if (channelId is null)
        {
            channelId = Guid.NewGuid().ToString();
            var filerDir = Path.Combine(folderPath, ".filer");
            Directory.CreateDirectory(filerDir);
            var manifest = new JsonObject
            {
                ["channelId"] = channelId,
                ["createdAt"] = DateTimeOffset.UtcNow.ToString("O"),
                ["integrations"] = new JsonObject(),
            };
            // The marker is written before registering. If registration fails, the next call reads
            // this ID back instead of minting another one.
            AtomicFile.WriteAllText(ChannelFile(folderPath), manifest.ToJsonString(new() { WriteIndented = true }));
        }

        // Registration runs on every call, including for a folder that already has a channel, so
        // the name and path are refreshed each time.
        await RegisterAsync(channelId, folderPath, name, ct).ConfigureAwait(false);
        return channelId;
    }

    /// <summary>
    /// Best-effort variant of <see cref="EnsureAsync"/> for the folder-add flow.
    /// The folder is still added even when writing its channel file fails (read-only media,
    /// permissions), just without a channel. Returns the channelId, or <c>null</c> on failure.
    /// </summary>
    public async Task<string?> TryEnsureAsync(string folderPath, string name, CancellationToken ct = default)
    {
        try
        {
            return await EnsureAsync(folderPath, name, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LogEnsureFailed(_logger, folderPath, ex);
            return null;
        }
    }

    /// <summary>
    /// Best-effort variant of <see cref="RemoveAsync"/> for the folder-remove flow.
    /// A folder that is already gone (or otherwise unreadable) must not take its registry row with it.
    /// </summary>
    public async Task TryRemoveAsync(string folderPath, CancellationToken ct = default)
    {
        try
        {
            await RemoveAsync(folderPath, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LogRemoveFailed(_logger, folderPath, ex);
        }
    }

    /// <summary>
    /// Follows a folder rename or move: the channel stays attached to the folder's
    /// own marker file, and only its registry row follows to the new path.
    /// </summary>
    public Task<string> FollowMoveAsync(string newFolderPath, string name, CancellationToken ct = default) =>
        EnsureAsync(newFolderPath, name, ct);

    /// <summary>
    /// Removes the folder from the channel registry and deletes its channel file.
    /// </summary>
    public async Task RemoveAsync(string folderPath, CancellationToken ct = default)
    {
        var channelId = ReadChannelId(folderPath);
        // A folder whose marker is missing or unreadable is left alone, and nothing is
        // unregistered.
        if (channelId is null) return; // not a channel folder

        // The registry row goes before the file. If unregistering throws, the marker survives, so
        // a retry can still find the channelId.
        await _registry.UnregisterAsync(channelId).ConfigureAwait(false);
        _hooks.RaiseAsync(
            "onChannelChanged",
            PluginHookPayloads.ChannelChanged(channelId, folderPath, "unregistered"));

        try
        {
            File.Delete(ChannelFile(folderPath));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Unregistered either way; deleting the channel file is tidy-up.
            LogRemoveFileFailed(_logger, folderPath, ex);
        }
    }

    private async Task RegisterAsync(string channelId, string folderPath, string name, CancellationToken ct)
    {
        // This is the only cancellation check. The registry calls take no token, so once this
        // passes, registration, the sessions directory and the hook all go ahead. In EnsureAsync
        // the marker may already be written by this point.
        ct.ThrowIfCancellationRequested();

        await _registry.RegisterAsync(channelId, folderPath, name).ConfigureAwait(false);
        _registry.EnsureSessionsDirectory(channelId);
        _hooks.RaiseAsync(
            "onChannelChanged",
            PluginHookPayloads.ChannelChanged(channelId, folderPath, "registered"));
    }

    /// <summary>The folder's channelId, or <c>null</c> when the folder has no channel.</summary>
    private string? ReadChannelId(string folderPath)
    {
        var file = ChannelFile(folderPath);
        var text = AtomicFile.ReadAllTextSharedIfExists(file);
        if (text is null) return null;
        try
        {
            using var doc = JsonDocument.Parse(text);
            return doc.RootElement.TryGetProperty("channelId", out var idEl) &&
                idEl.GetString() is { Length: > 0 } id ? id : null;
        }
        catch (JsonException ex)
        {
            LogBrokenChannelFile(_logger, file, ex);
            return null;
        }
    }

    private static string ChannelFile(string folderPath) =>
        Path.Combine(folderPath, ".filer", ChannelFileName);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The channel file at {FilePath} is not valid JSON; the folder gets a new channel")]
    private static partial void LogBrokenChannelFile(ILogger logger, string filePath, Exception ex);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Could not write the message channel of {FolderPath}; the folder is added without one")]
    private static partial void LogEnsureFailed(ILogger logger, string folderPath, Exception ex);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Could not remove the message channel of {FolderPath}; the folder is removed")]
    private static partial void LogRemoveFailed(ILogger logger, string folderPath, Exception ex);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Could not remove the channel file of {FolderPath}; its channel is unregistered")]
    private static partial void LogRemoveFileFailed(ILogger logger, string folderPath, Exception ex);
}
