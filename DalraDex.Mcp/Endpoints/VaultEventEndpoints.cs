using DalraDex.Rag.Services;

namespace DalraDex.Mcp.Endpoints;

// GET /api/vault/events — the server-sent event feed of vault changes.
public static class VaultEventEndpoints
{
    public static void MapVaultEventEndpoints(this WebApplication app)
    {
        app.MapGet("/api/vault/events", async (HttpContext ctx, VaultChangeBus bus, IHostApplicationLifetime lifetime) =>
        {
            ctx.Response.ContentType = "text/event-stream";
            ctx.Response.Headers.CacheControl = "no-cache";
            ctx.Response.Headers.Connection = "keep-alive";

            // Framing and heartbeat live in SseBusPump.PumpAsync; this endpoint owns only the
            // HTTP-shaped part -- getting the subscription freed however the pump ends.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
                ctx.RequestAborted, lifetime.ApplicationStopping);
            var (token, reader) = bus.Subscribe(64, linkedCts.Token);
            try
            {
                await SseBusPump.PumpAsync(
                    reader,
                    async (frame, ct) =>
                    {
                        await ctx.Response.WriteAsync(frame, ct);
                        // Each frame is flushed so the client gets it at once rather than when a
                        // buffer fills.
                        await ctx.Response.Body.FlushAsync(ct);
                    },
                    SseBusPump.HeartbeatInterval,
                    linkedCts.Token);
            }
            catch (OperationCanceledException) { }
            finally
            {
                // Exactly once, whichever way the HTTP side ended.
                bus.Unsubscribe(token);
            }
        });
    }
}
