using System.Text.Json;
using DalraDex.Mcp.Sessions;
using DalraDex.Mcp.Versions;
using DalraDex.Rag;

namespace DalraDex.Mcp.Endpoints;

/// <summary>
/// The keep-a-copy step that runs before an agent's change to a file lands, requested by the
/// host for a running agent session.
/// </summary>
public static class VersionEndpoints
{
    /// <summary>
    /// Keeps a restore point of a file about to be changed, through
    /// <see cref="AgentEditSnapshot"/>. Returns what was decided, with its reason, rather than
    /// failing.
    /// </summary>
    public static IEndpointRouteBuilder MapVersionEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapPost("/api/agent/{sessionId}/versions/snapshot", async (
            string sessionId,
            AgentProcessManager mgr,
            FileVersionService versions,
            HttpContext ctx) =>
        {
            var session = mgr.Get(sessionId);
            // An unknown session gets a 404 before the body is read.
            if (session is null) return Results.NotFound();

            string? path = null;
            string? tool = null;
            try
            {
                using var doc = await JsonDocument.ParseAsync(ctx.Request.Body, cancellationToken: ctx.RequestAborted);
                // A missing "path" or "tool" leaves that value null. A null path is then refused
                // in SnapshotAsync.
                if (doc.RootElement.TryGetProperty("path", out var p)) path = p.GetString();
                if (doc.RootElement.TryGetProperty("tool", out var t)) tool = t.GetString();
            }
            catch (JsonException)
            {
                // Only a body that is not valid JSON gets this 400.
                return Refused(400, "The snapshot request could not be read.");
            }

            return await SnapshotAsync(session, path, tool, versions, FilerPaths.Home, ctx.RequestAborted);
        });
        return app;
    }

    /// <summary>
    /// The profile home is passed in, so this can run against a home other than FilerPaths.Home.
    /// </summary>
    internal static async Task<IResult> SnapshotAsync(
        AgentSession session, string? path, string? tool, FileVersionService versions,
        string profileHome, CancellationToken ct)
    {
        // An empty or whitespace path is refused along with a relative one.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path))
            return Refused(400, "A snapshot needs the file's full path.");

        try
        {
            var outcome = await AgentEditSnapshot.KeepAsync(
                session, session.SessionId, Path.GetFullPath(path), tool,
                versions, profileHome, ct);
            // A decision not to save still returns 200, with saved=false and its reason. Only a
            // FileVersionException produces an error status.
            return Saved(outcome.Saved, outcome.Version, outcome.Reason);
        }
        catch (FileVersionException ex)
        {
            // A copy that cannot be kept is refused, not waved through: nothing lands without
            // one.
            return Refused(ex.Code == "unavailable" ? 503 : 500,
                "A copy of the file could not be kept before the change, so the change was not made: " + ex.Message);
        }
    }

    static IResult Saved(bool saved, int? version, string reason) => Results.Json(new
    {
        saved,
        version,
        reason
    });

    static IResult Refused(int status, string reason) => Results.Json(new
    {
        saved = false,
        reason
    }, statusCode: status);
}
