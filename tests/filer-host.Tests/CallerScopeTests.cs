using System.Net;
using System.Net.Http.Headers;
using DalraDex.Mcp.Hosting;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using TauriKit.Sidecar.Loopback;

namespace FilerHost.Tests;

public class CallerScopeTests
{
    [Fact]
    public async Task Loopback_bearer_tokens_reach_only_what_their_kind_and_session_may()
    {
        var credentials = new HostCredentials();
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the OS choose a free port. The address actually bound is read back from the
        // server once it has started.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Services.AddAuthentication(LoopbackAuthentication.Scheme)
            .AddLoopbackBearer(o => o.ValidateToken = credentials.Validate);
        builder.Services.AddAuthorization();
        await using var app = builder.Build();
        app.UseAuthentication();
        app.UseAuthorization();
        // An agent-session token may reach only the inbox of its own session. A local-user token
        // may reach any session's inbox.
        app.MapGet("/api/agent/{sessionId}/inbox", () => "inbox").RequireOwnSession();
        app.MapGet("/api/config", () => "config").RequireLocalUser();
        await app.StartAsync();
        var url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        using var http = new HttpClient { BaseAddress = new Uri(url) };

        async Task<HttpStatusCode> Get(string path, string? token)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, path);
            if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return (await http.SendAsync(request)).StatusCode;
        }

        // The local-user token is bound to no session. The agent token is bound to s1.
        var user = credentials.Issue(ClientKind.LocalUser, null);
        var agent = credentials.Issue(ClientKind.AgentSession, "s1");
        Assert.Equal(HttpStatusCode.OK, await Get("/api/config", user));
        Assert.Equal(HttpStatusCode.OK, await Get("/api/agent/s2/inbox", user));
        Assert.Equal(HttpStatusCode.OK, await Get("/api/agent/s1/inbox", agent));
        Assert.Equal(HttpStatusCode.Forbidden, await Get("/api/agent/s2/inbox", agent));
        Assert.Equal(HttpStatusCode.Forbidden, await Get("/api/config", agent));
        Assert.Equal(HttpStatusCode.Unauthorized, await Get("/api/config", null));
        // After revocation the token no longer authenticates at all, so the answer is 401 rather
        // than 403.
        credentials.Revoke(agent);
        Assert.Equal(HttpStatusCode.Unauthorized, await Get("/api/agent/s1/inbox", agent));
    }
}
