/*
 * Registers HTTP routes, each limited to the local user, for listing workflow templates and for
 * reading, adding to and clearing a stored list of recent paths. Each handler gets its catalog or
 * store and a cancellation token through parameter binding, and returns either an anonymous object
 * or a RecentPathsBody.
 */
using DalraDex.Mcp.Hosting;

using DalraDex.Mcp.Profile;
namespace DalraDex.Mcp.Endpoints;

public static class ProfileEndpoints
{
    public static WebApplication MapProfileEndpoints(this WebApplication app)
    {
        _ = app.MapGet("/api/templates", async (WorkflowTemplateCatalog catalog, CancellationToken ct) =>
        {
            var (templates, count) = await catalog.ListAsync(ct);
            return Results.Ok(new
            {
                templates,
                count
            });
        }).RequireLocalUser();

        // The group applies RequireLocalUser to all three recent-path routes below.
        var recent = app.MapGroup("/api/recent-paths").RequireLocalUser();

        _ = recent.MapGet("/", async (RecentPathsStore store, CancellationToken ct) =>
            Results.Ok(new RecentPathsBody(await store.ReadAsync(ct))));

        _ = recent.MapPost("/", async (RecentPathRequest body, RecentPathsStore store, CancellationToken ct) =>
        {
            // Problem runs before AddAsync, so a path it rejects gets a 400 with its detail and is
            // never stored.
            var problem = RecentPathsStore.Problem(body.Path);
            return problem is not null
                ? Results.BadRequest(new
                {
                    error = "invalid_recent_path",
                    detail = problem
                })
                : Results.Ok(new RecentPathsBody(await store.AddAsync(body.Path, ct)));
        });

        _ = recent.MapDelete("/", async (RecentPathsStore store, CancellationToken ct) =>
        {
            await store.ClearAsync(ct);
            // Answers with an empty list instead of reading the store again after clearing it.
            return Results.Ok(new RecentPathsBody([]));
        });

        return app;
    }

    public sealed record RecentPathRequest(string Path);

    public sealed record RecentPathsBody(IReadOnlyList<string> Paths);
}
