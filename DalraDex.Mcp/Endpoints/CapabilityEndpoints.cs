/*
 * Exposes read-only GET routes under /api/capabilities that report, from PluginCapabilityIndex,
 * which plugins provide each capability.
 */
using DalraDex.Mcp.Plugins;

namespace DalraDex.Mcp.Endpoints;

/// <summary>
/// Capability introspection over <see cref="PluginCapabilityIndex"/>.
/// Read-only — used by frontends to enumerate plugin-contributed verbs.
/// </summary>
public static class CapabilityEndpoints
{
    public static IEndpointRouteBuilder MapCapabilityEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/capabilities");

        // Lists every known capability in ordinal order with its plugins; total comes from
        // index.Count, not from the length of this list.
        group.MapGet("", (PluginCapabilityIndex index) =>
        {
            var known = index.KnownCapabilities.Select(c => new
            {
                capability = c,
                plugins = index.FindByCapability(c),
            }).OrderBy(x => x.capability, StringComparer.Ordinal).ToList();

            return Results.Ok(new { total = index.Count, capabilities = known });
        });

        // There is no branch for an unknown capability: the response is always a 200 with whatever
        // FindByCapability returns.
        group.MapGet("{capability}", (string capability, PluginCapabilityIndex index) =>
        {
            var plugins = index.FindByCapability(capability);
            return Results.Ok(new { capability, plugins });
        });

        // Returns the builder so that further mappings can be chained.
        return app;
    }
}
