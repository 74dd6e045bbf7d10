using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TauriKit.Sidecar.Loopback;

namespace DalraDex.Mcp.Hosting;

/// <summary>
/// Who may call a route, from the loopback bearer caller: the window (local-user) may call everything;
/// an agent session's token reaches only its own session's routes.
/// </summary>
public static class CallerScope
{
    /// <summary>The session of an agent-session caller, or null for any other caller.</summary>
    public static string? AgentSessionId(HttpContext context) =>
        LoopbackAuthentication.LoopbackCaller(context.User) is { Kind: ClientKind.AgentSession } caller
            ? caller.SessionId
            : null;

    /// <summary>Routes only the window's local-user token may call.</summary>
    public static TBuilder RequireLocalUser<TBuilder>(this TBuilder builder)
        where TBuilder : IEndpointConventionBuilder =>
        builder.RequireAuthorization(policy => policy
            .AddAuthenticationSchemes(LoopbackAuthentication.Scheme)
            .RequireAssertion(ctx => LoopbackAuthentication.LoopbackCaller(ctx.User) is { Kind: ClientKind.LocalUser }));

    /// <summary>Per-session routes (<c>{sessionId}</c>): the local user, or the agent session the route names.</summary>
    public static TBuilder RequireOwnSession<TBuilder>(this TBuilder builder)
        where TBuilder : IEndpointConventionBuilder =>
        builder.RequireAuthorization(policy => policy
            .AddAuthenticationSchemes(LoopbackAuthentication.Scheme)
            .RequireAssertion(ctx => LoopbackAuthentication.LoopbackCaller(ctx.User) switch
            {
                { Kind: ClientKind.LocalUser } => true,
                { Kind: ClientKind.AgentSession, SessionId: { } own } =>
                    ctx.Resource is HttpContext http
                    && string.Equals(http.Request.RouteValues["sessionId"] as string, own, StringComparison.Ordinal),
                _ => false,
            }));
}
