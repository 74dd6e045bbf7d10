/*
 * Carries one agent's folder changes through FatigueManager, which merges several notifications
 * into one by concatenating their Changes and keeping the first one's folder, summary and
 * allow-list.
 */
namespace DalraDex.Mcp.Notifications;

public sealed class FileChangeNotification
{
    public required string AgentId
    {
        get;
        init;
    }
    public required string ChannelId
    {
        get;
        init;
    }
    public required string FolderPath
    {
        get;
        init;
    }
    public required string FolderDisplayName
    {
        get;
        init;
    }
    public required List<FileChangeNotificationItem> Changes
    {
        get;
        init;
    }
    public required string Summary
    {
        get;
        init;
    }
    /// <summary>
    /// Defaults to UTC creation time; merges keep the earliest timestamp of their inputs.
    /// </summary>
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.UtcNow;
    public bool IsDigest
    {
        get;
        init;
    }
    public IReadOnlyList<string>? PluginAllowList
    {
        get;
        init;
    }
}

public sealed class FileChangeNotificationItem
{
    public required string Path
    {
        get;
        init;
    }
    public required string ChangeType
    {
        get;
        init;
    }
}
