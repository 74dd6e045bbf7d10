using DalraDex.Mcp.Versions;
using Microsoft.AspNetCore.Http;

namespace DalraDex.Mcp.Endpoints;

/// <summary>
/// App versioning: keep / go back / look.
///
/// Registered on a caller-supplied route group. The success bodies are lean
/// on purpose: the endpoint only reports where an action landed and what it
/// changed.
/// </summary>
public static class ExplorerAppVersions
{
    internal static void Map(RouteGroupBuilder files)
    {
        files.MapPost("/app-versions", async (AppVersionRequest r,
            AppVersionService svc, CancellationToken ct)
            => await Run(r, requireSet: false, async () =>
            {
                var sets = await svc.ListAsync(r.Folder, r.App, ct);
                // The list is wrapped under "sets" so the body is an object, not a bare array.
                return new { sets = sets.Select(Shape) };
            }));

        files.MapPost("/app-versions/keep", async (AppVersionRequest r,
            AppVersionService svc, CancellationToken ct)
            => await Run(r, requireSet: false, async () =>
            {
                var set = await svc.KeepAsync(r.Folder, r.App, r.Label, ct);
                return new { set = Shape(set) };
            }));

        files.MapPost("/app-versions/go-back", async (AppVersionRequest r,
            AppVersionService svc, CancellationToken ct)
            => await Run(r, requireSet: true, async () =>
            {
                // The null-forgiving operator relies on requireSet: true, which rejects a blank
                // Set before this delegate runs.
                var back = await svc.GoBackAsync(r.Folder, r.App, r.Set!, ct);
                return new
                {
                    went = Shape(back.Went),
                    keptBefore = Shape(back.KeptBefore),
                    restored = back.Restored
                };
            }));
    }

    /// <summary>
    /// All three routes use this one shape, so a set looks the same in list, keep and go-back
    /// replies.
    /// </summary>
    private static object Shape(AppVersionService.AppVersionSet s)
        => new { id = s.Id, label = s.Label, time = s.Time, files = s.Files };

    // A bad request is the caller's mistake; engine refusals are mapped to
    // their own status codes. A 200 with an empty list would say "nothing
    // kept", which is false.
    private static async Task<IResult> Run(AppVersionRequest r, bool requireSet,
        Func<Task<object>> run)
    {
        // The null-conditional lets a missing body fail as a 400 rather than throw. Set is checked
        // only for go-back, yet the message names just folder and App.
        if (string.IsNullOrWhiteSpace(r?.Folder) || string.IsNullOrWhiteSpace(r.App)
            || (requireSet && string.IsNullOrWhiteSpace(r.Set)))
            return Results.BadRequest(new
            {
                message = "Say which folder and which App.",
                errorCode = "request_invalid"
            });
        try
        {
            // Only FileVersionException is translated; any other exception leaves this method
            // unhandled.
            return Results.Ok(await run());
        }
        catch (FileVersionException fve)
        {
            // An engine code not listed in Refusal falls through to (500, "versions_failed").
            var (status, code) = Refusal(fve.Code);
            return Results.Json(new { message = fve.Message, errorCode = code },
                statusCode: status);
        }
    }

    /// <summary>
    /// Engine refusal code → (HTTP status, app <c>errorCode</c>). An engine
    /// code this map does not know routes to the generic 500.
    /// </summary>
    internal static (int Status, string Code) Refusal(string? engineCode) => engineCode switch
    {
        "bad_request" => (400, "request_invalid"),
        "app_not_found" => (404, "app_not_found"),
        "set_not_found" => (404, "version_not_kept"),
        "empty_app" => (422, "app_empty"),
        "too_many_files" => (422, "app_too_large"),
        "unavailable" => (503, "versions_unavailable"),
        _ => (500, "versions_failed")
    };
}
