using DalraDex.Mcp.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace DalraDex.Mcp.Endpoints;

/// <summary>
/// The message channels: each added folder's channel (kept in its <c>.filer/channel.json</c> and in
/// the channel registry), a channel's session list, and the folder that receives direct messages.
/// </summary>
public static class ChannelEndpoints
{
    public static void MapChannelEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/api/channels");

        // Channels are listed oldest-registered first.
        group.MapGet("", async (ChannelRegistry registry) =>
            Results.Ok((await registry.ListAllAsync()).Values.OrderBy(c => c.RegisteredAt)));

        // Gives a folder its channel (or returns the one it has) and registers it.
        group.MapPost("", async (ChannelFolderRequest request, FolderChannelService channels, CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(request?.Path) || !Directory.Exists(request.Path))
                return Results.BadRequest(new { error = "path must name an existing folder" });
            // With no name given, the folder's last segment is used. Trailing separators are
            // trimmed first, because GetFileName returns an empty string for a path ending in one:
            // "/home/a/docs/" gives "docs".
            var name = string.IsNullOrWhiteSpace(request.Name) ? Path.GetFileName(Path.TrimEndingDirectorySeparator(request.Path)) : request.Name;
            return Results.Ok(new { channelId = await channels.EnsureAsync(request.Path, name, ct) });
        });

        // This route has no template parameter, so the path binds from the query string. Unlike
        // POST, it is not checked for existence before removal.
        group.MapDelete("", async (string path, FolderChannelService channels, CancellationToken ct) =>
        {
            await channels.RemoveAsync(path, ct);
            return Results.NoContent();
        });

        // The channel-level snapshot list of a channel's sessions.
        group.MapGet("{channelId}/sessions", async (string channelId, ChannelRegistry registry, ILoggerFactory loggerFactory) =>
        {
            var entry = await registry.GetAsync(channelId);
            if (entry is null) return Results.NotFound();
            var sessionsDir = registry.GetSessionsPath(channelId);
            // A registered channel with no sessions folder yet gets an empty list, not 404.
            // Sessions come newest first.
            return Results.Ok(Directory.Exists(sessionsDir)
                ? SessionFileReader.EnumerateSummaries(sessionsDir, channelId, entry.Path,
                    loggerFactory.CreateLogger("DalraDex.Mcp.Sessions")).OrderByDescending(s => s.CreatedAt).ToArray()
                : []);
        });

        group.MapGet("direct-messages", async (DirectMessages direct, CancellationToken ct) =>
            Results.Ok(new { folderPath = await direct.GetFolderAsync(ct) }));

        group.MapPut("direct-messages", async (ChannelFolderRequest request, DirectMessages direct, CancellationToken ct) =>
        {
            // This is the same existence check as adding a channel, so the direct-message folder
            // must already exist.
            if (string.IsNullOrWhiteSpace(request?.Path) || !Directory.Exists(request.Path))
                return Results.BadRequest(new { error = "path must name an existing folder" });
            await direct.SetFolderAsync(request.Path, ct);
            return Results.Ok(new { folderPath = request.Path });
        });
    }
}

/// <summary>A folder named for a channel route, with the channel's display name when it is added.</summary>
public sealed record ChannelFolderRequest(string? Path, string? Name = null);
