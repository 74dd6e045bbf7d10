using DalraDex.Mcp.Plugins;

namespace DalraDex.Mcp.Endpoints;

/// <summary>
/// Screen-side install-request routes. The <c>GET</c> returns the pending
/// <see cref="PluginInstallRequest"/> for a session (or no content), and the
/// <c>DELETE</c> clears it.
/// </summary>
public static class PluginInstallRequestEndpoints
{
    public static Microsoft.AspNetCore.Routing.IEndpointRouteBuilder MapPluginInstallRequestEndpoints(
        this Microsoft.AspNetCore.Routing.IEndpointRouteBuilder app)
    {
        app.MapGet("/api/sessions/{id}/plugin-install-request",
            (string id, PluginInstallRequests requests) =>
            {
                PluginInstallRequest? request = requests.Get(id);
                // An absent request answers 204 rather than 404, so having nothing pending is not
                // treated as an error.
                return request is null
                    ? Results.NoContent()
                    : Results.Ok(request);
            });

        app.MapDelete("/api/sessions/{id}/plugin-install-request",
            (string id, PluginInstallRequests requests) =>
            {
                // No lookup precedes Clear, so deleting an absent request also returns 204.
                requests.Clear(id);
                return Results.NoContent();
            });

        return app;
    }
}
