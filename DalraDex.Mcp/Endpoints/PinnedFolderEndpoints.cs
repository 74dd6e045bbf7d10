/*
 * Exposes GET and PUT on /api/pinned-folders over the injected PinnedFoldersStore. GET returns the
 * stored path list as-is. PUT first passes the paths through PinnedFoldersStore.Validate and
 * writes only the list it returns, or answers 400 with the validator's message.
 */
using DalraDex.Mcp.Explorer;

namespace DalraDex.Mcp.Endpoints;

/// <summary>
/// Pinned root-folder endpoints (<c>/api/pinned-folders</c>),
/// backed by the <see cref="PinnedFoldersStore"/>.
/// </summary>
public static class PinnedFolderEndpoints
{
    public sealed record PinnedFoldersRequest(IReadOnlyList<string> Paths);

    public sealed record PinnedFoldersBody(IReadOnlyList<string> Paths);

    public static WebApplication MapPinnedFolderEndpoints(this WebApplication app)
    {
        app.MapGet("/api/pinned-folders", async (PinnedFoldersStore store, CancellationToken ct) =>
        {
            var paths = await store.ReadAsync(ct);
            return Results.Ok(new PinnedFoldersBody(paths));
        });

        app.MapPut("/api/pinned-folders", async (PinnedFoldersRequest body, PinnedFoldersStore store, CancellationToken ct) =>
        {
            var (paths, error) = PinnedFoldersStore.Validate(body.Paths);
            // Validate signals rejection with a null list, and only then is its error message
            // read.
            if (paths is null)
            {
                return Results.BadRequest(new { code = "invalid_pinned_folders", message = error });
            }

            // The validated list, not body.Paths, is written and echoed back.
            await store.WriteAsync(paths, ct);
            return Results.Ok(new PinnedFoldersBody(paths));
        });

        return app;
    }
}
