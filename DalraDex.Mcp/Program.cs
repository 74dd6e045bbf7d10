using System.Net;
using System.Net.Sockets;
using DalraDex.Host.Diagnostics;
using DalraDex.Mcp.Channels;
using DalraDex.Mcp.Diagnostics;
using DalraDex.Mcp.Endpoints;
using DalraDex.Mcp.Extensions;
using DalraDex.Mcp.Hosting;
using DalraDex.Mcp.Services;
using DalraDex.Rag;
using DalraDex.Rag.Extensions;
using DalraDex.Rag.Media.Worker;
using DalraDex.Search.Extensions;
using DesktopHost.Logging;
using LMSupply.Transcriber;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Options;
using TauriKit.Sidecar.Loopback;

namespace DalraDex.Mcp;

/// <summary>
/// filer-host's start. With <c>--media-worker</c> it is the transcription worker that
/// <see cref="MediaWorkerClient"/> starts (JSON-RPC lines on stdin and stdout). Otherwise it serves on a
/// loopback port remembered in <c>~/.filer/run/host.port</c>, announces itself with one line,
/// <c>FILER_HOST_READY port=… url=… token=…</c> (the token is this launch's local-user token), and runs
/// until it is stopped (<c>POST /shutdown</c>, the local user only). <c>GET /health</c> needs no token; every
/// other route does.
/// </summary>
public static class Program
{
    public const string ReadyPrefix = "FILER_HOST_READY";

    public static async Task<int> Main(string[] args)
    {
        // The worker branch returns before any host setup, so a worker launch never binds a port,
        // issues a token or writes a ready line.
        if (MediaWorkerMain.IsWorkerInvocation(args))
        {
            // A threshold of Trace sends every log level to stderr, which keeps stdout free for
            // the JSON-RPC lines.
            using var loggers = LoggerFactory.Create(b => b.AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace));
            using var worker = new MediaWorkerMain(LocalTranscriber.LoadAsync, loggers.CreateLogger<MediaWorkerMain>());
            return await worker.RunAsync(Console.OpenStandardInput(), Console.OpenStandardOutput(), CancellationToken.None);
        }

        var credentials = new HostCredentials();
        // Build runs inside the port helper and may receive 0. Build turns 0 into a concrete port
        // itself.
        var started = await LoopbackPort.StartRememberedAsync(FilerPaths.In("run", "host.port"), port => Build(args, port, credentials));
        await using var app = started.App;
        // The migration finishes before the ready line is written, so anything waiting on that
        // line starts after it.
        await SessionMigrator.MigrateToDefaultChannelAsync(app.Services.GetRequiredService<IOptions<ChannelOptions>>().Value, app.Logger);
        // The token is issued once per launch and appears only in this line. It carries no session
        // id.
        await started.RunAnnouncingAsync(ReadyPrefix, fields:
        [
            new("url", $"http://127.0.0.1:{LoopbackHost.Port(app)}"),
            new("token", credentials.Issue(ClientKind.LocalUser, null)),
        ]);
        await app.WaitForShutdownAsync();
        return 0;
    }

    private static WebApplication Build(string[] args, int port, HostCredentials credentials)
    {
        // The agent and the plugin runtime are handed the host's URL when they are created, before Kestrel
        // binds, so "any port" is settled here.
        if (port == 0)
        {
            // Binding port 0 makes the OS pick a free loopback port. The probe is disposed when
            // this block ends, which frees the port for Kestrel.
            using var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        // In-memory values added here come after the default sources, so this URL outranks any
        // AgentProcess:HostUrl from files, environment or command line.
        builder.Configuration.AddInMemoryCollection([new("AgentProcess:HostUrl", $"http://127.0.0.1:{port}")]);
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
        builder.Logging.AddRollingFile(FilerPaths.In("logs"), "host");

        builder.Services.AddFilerRag(builder.Configuration);
        builder.Services.AddFilerSearch(builder.Configuration);
        builder.Services.AddFilerMcp(builder.Configuration);

        builder.Services.AddHostedService<WarmupService>();
        builder.Services.AddHostedService<StalePartCacheScanner>();
        builder.Services.AddHostedService<ThreadPoolStallWatch>();
        builder.Services.AddSingleton(credentials);
        builder.Services.AddSingleton<HostInstance>();
        builder.Services.AddAuthentication(LoopbackAuthentication.Scheme)
            .AddLoopbackBearer(o => o.ValidateToken = credentials.Validate);
        // The fallback policy covers every endpoint that has no authorization metadata of its own.
        // A new route needs a token unless it opts out, as /health does.
        builder.Services.AddAuthorizationBuilder()
            .SetFallbackPolicy(new AuthorizationPolicyBuilder(LoopbackAuthentication.Scheme).RequireAuthenticatedUser().Build());
        builder.Services.AddHealthChecks()
            .AddCheck<LocalModelReadinessCheck>("local-model", tags: [LocalModelReadinessCheck.ReadyTag])
            .AddCheck<PluginRuntimeReadinessCheck>("plugin-runtime", tags: [LocalModelReadinessCheck.ReadyTag])
            .AddCheck<MediaWorkerReadinessCheck>("media-worker", tags: [LocalModelReadinessCheck.ReadyTag]);
        builder.Services.AddHostedServiceTiming();

        var app = builder.Build();
        // Authentication must run before authorization so the policy sees the bearer identity.
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapHealthChecks("/health").AllowAnonymous();
        app.MapShutdown().RequireLocalUser();
        app.MapFilerMcpEndpoints();
        return app;
    }
}
