/*
 * Build makes a slim ASP.NET Core app on a loopback port with a bearer scheme. Its validator maps
 * two fixed tokens to callers and rejects all others, and its /who endpoint echoes the caller's
 * kind and session. One test checks that a taken remembered port is replaced and announced. The
 * other checks which caller each token yields.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TauriKit.Sidecar.Loopback;

namespace HostLibraries.Tests;

public sealed class LoopbackTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("filer-loopback-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private static WebApplication Build(int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
        // Returning null for an unknown token leaves the request without a caller.
        builder.Services.AddAuthentication(LoopbackAuthentication.Scheme).AddLoopbackBearer(o => o.ValidateToken = (_, token) => token switch
        {
            "ui-token" => new LoopbackCaller("local-user"),
            "agent-token" => new LoopbackCaller("agent-session", "s1"),
            _ => null,
        });
        var app = builder.Build();
        app.UseAuthentication();
        // A null SessionId renders as empty, so the UI caller shows as "local-user/".
        app.MapGet("/who", (HttpContext ctx) => LoopbackAuthentication.LoopbackCaller(ctx.User) is { } caller ? $"{caller.Kind}/{caller.SessionId}" : "nobody");
        return app;
    }

    [Fact]
    public async Task A_taken_remembered_port_gives_way_to_a_fresh_one_and_the_ready_line_names_both()
    {
        var portFile = Path.Combine(_dir, "run", "host.port");
        // The squatter holds the remembered port so the app cannot bind it.
        using var squatter = new TcpListener(IPAddress.Loopback, 0);
        squatter.Start();
        var taken = ((IPEndPoint)squatter.LocalEndpoint).Port;
        LoopbackPort.Remember(portFile, taken);

        // Build is the factory tried on the remembered port, and the test expects a fresh port
        // after that one is refused.
        var started = await LoopbackPort.StartRememberedAsync(portFile, Build, attempts: 2, retryDelay: TimeSpan.FromMilliseconds(10));
        await using var app = started.App;
        var port = LoopbackHost.Port(app);
        var output = new StringWriter();
        await started.RunAnnouncingAsync("FILER_HOST_READY", output, [new("url", $"http://127.0.0.1:{port}"), new("token", "a b")]);

        Assert.NotEqual(taken, port);
        Assert.Equal(taken, started.PreviousPort);
        Assert.Equal(port, LoopbackPort.Recall(portFile));
        // Values are percent-encoded, so ":" becomes %3A, "/" becomes %2F and a space becomes %20,
        // and the line ends with Environment.NewLine.
        Assert.Equal($"FILER_HOST_READY port={port} previousPort={taken} url=http%3A%2F%2F127.0.0.1%3A{port} token=a%20b{Environment.NewLine}", output.ToString());
    }

    [Fact]
    public async Task A_bearer_token_names_its_caller_and_an_unknown_or_missing_token_names_nobody()
    {
        // Port 0 lets the OS choose, and LoopbackHost.Port reads the bound port back.
        await using var app = Build(0);
        await app.StartAsync();
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{LoopbackHost.Port(app)}") };

        async Task<string> Who(string? token)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "/who");
            if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await http.SendAsync(request);
            return await response.Content.ReadAsStringAsync();
        }

        Assert.Equal("local-user/", await Who("ui-token"));
        Assert.Equal("agent-session/s1", await Who("agent-token"));
        // A forged or absent token both reach the endpoint unauthenticated and get "nobody".
        Assert.Equal("nobody", await Who("forged"));
        Assert.Equal("nobody", await Who(null));
    }
}
