/*
 * Saves notification settings as indented JSON at one path and reads them back through a shared
 * Parse. Read and ReadAsync differ only in how they read the file. Any text that cannot be turned
 * into settings falls back to a fresh NotificationSettings holding its defaults.
 */
using System.Text.Json;
using DalraDex.Rag;
using DesktopHost.Files;

namespace DalraDex.Mcp.Notifications;

/// <summary>The notification settings (rate limit, quiet hours, mutes), kept in <c>notification-settings.json</c>
/// in the Filer home; the defaults when the file is absent or unreadable.</summary>
public sealed class NotificationSettingsStore
{
    /// <summary>
    /// The same options are used for writing and reading, so names round-trip. The Web defaults
    /// write camelCase and match names case-insensitively on read.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _path;

    public NotificationSettingsStore() : this(FilerPaths.In("notification-settings.json")) { }

    public NotificationSettingsStore(string path) => _path = path;

    public NotificationSettings Read() => Parse(AtomicFile.ReadAllTextSharedIfExists(_path));

    public async Task<NotificationSettings> ReadAsync(CancellationToken ct) =>
        Parse(await AtomicFile.ReadAllTextSharedIfExistsAsync(_path, ct));

    public Task WriteAsync(NotificationSettings settings, CancellationToken ct)
    {
        // Creating the folder first lets the first save work in a fresh home.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        return AtomicFile.WriteAllTextAsync(_path, JsonSerializer.Serialize(settings, Json), ct);
    }

    private static NotificationSettings Parse(string? text)
    {
        try
        {
            // A missing file or a JSON null yields the defaults, as does malformed text through
            // the catch below.
            return text is null ? new() : JsonSerializer.Deserialize<NotificationSettings>(text, Json) ?? new();
        }
        catch (JsonException)
        {
            return new();
        }
    }
}
