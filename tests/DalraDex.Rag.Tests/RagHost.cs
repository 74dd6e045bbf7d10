using DalraDex.Rag;
using DalraDex.Rag.Extensions;
using DalraDex.Rag.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace DalraDex.Rag.Tests;

/// <summary>
/// A host built the way filer-host builds its RAG side: <c>AddFilerRag</c> over configuration, with
/// <c>FILER_HOME</c> (and the model cache) in a temporary folder. Each host gets its own data folder.
/// </summary>
public sealed class RagHost : IAsyncDisposable
{
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "filer-rag-tests-" + Guid.NewGuid().ToString("N"));

    static RagHost()
    {
        Environment.SetEnvironmentVariable("FILER_HOME", Root);
        Environment.SetEnvironmentVariable("LMSUPPLY_CACHE_DIR", Path.Combine(Root, "models"));
    }

    private readonly IHost _host;

    private RagHost(IHost host, string files)
    {
        _host = host;
        Files = files;
    }

    /// <summary>A folder for the test's own documents.</summary>
    public string Files { get; }

    public IServiceProvider Services => _host.Services;

    public static async Task<RagHost> StartAsync()
    {
        var name = Guid.NewGuid().ToString("N");
        var builder = Host.CreateApplicationBuilder();
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["FilerRag:DataPath"] = FilerPaths.In("data-" + name),
            ["FilerRag:Offline:Enabled"] = "true",
            ["FilerRag:Chat:Enabled"] = "true",
            ["FilerRag:Improver:Enabled"] = "true",
        });
        builder.Services.AddFilerRag(builder.Configuration);
        var host = builder.Build();
        await host.StartAsync();

        var manager = host.Services.GetRequiredService<LocalModelManager>();
        var error = await manager.LoadIfNoneResidentAsync(
            LocalAutoModelResolver.BuildLoadChain("gguf:qwen3-fast", LocalAutoModelResolver.DefaultBudgetContextLength), null, null, "auto");
        Assert.Null(error);

        var files = Path.Combine(Root, "files-" + name);
        Directory.CreateDirectory(files);
        return new RagHost(host, files);
    }

    /// <summary>Runs <paramref name="call"/> in a scope of its own, as each tool call of the host does.</summary>
    public async Task<T> CallAsync<TService, T>(Func<TService, Task<T>> call)
        where TService : notnull
    {
        using var scope = Services.CreateScope();
        return await call(scope.ServiceProvider.GetRequiredService<TService>());
    }

    public string Write(string fileName, string text)
    {
        var path = Path.Combine(Files, fileName);
        File.WriteAllText(path, text);
        return path;
    }

    public async ValueTask DisposeAsync()
    {
        await _host.StopAsync();
        _host.Dispose();
    }
}
