using DalraDex.Mcp.Channels;
using DalraDex.Mcp.Hosting;
using DalraDex.Mcp.Plugins;
using DalraDex.Mcp.Plugins.Runtime;
using DalraDex.Mcp.Sessions;
using DalraDex.Mcp.Tools;
using DalraDex.Mcp.WorkingAgent.AgentTree;
using DalraDex.Mcp.WorkingAgent.Delegation;
using DalraDex.Rag.Extensions;
using DalraDex.Search.Extensions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace FilerHost.Tests;

/// <summary>
/// Each MCP tool class answers one call, resolved from AddFilerRag and AddFilerSearch plus this part's own
/// registrations as AddFilerMcp makes them (AddFilerMcp itself builds once the working agent is in).
/// </summary>
public class ToolTests
{
    private static ServiceProvider Host()
    {
        var config = new ConfigurationBuilder().AddInMemoryCollection([]).Build();
        var services = new ServiceCollection().AddLogging().AddSingleton<IConfiguration>(config);
        services.AddFilerRag(config).AddFilerSearch(config);
        services.AddSingleton<VaultManagementTools>().AddSingleton<SearchRetrievalTools>().AddSingleton<AnalysisTools>()
            .AddSingleton<FileSearchTools>().AddSingleton<MediaTools>().AddSingleton<RecordTableTools>()
            .AddSingleton<CapabilityTools>().AddSingleton<HandOffTools>().AddSingleton<HandOffOffers>()
            .AddSingleton<ChannelRegistry>().AddSingleton<AgentProcessManager>().AddSingleton<HostCredentials>()
            .AddSingleton<PluginInstallRequests>().AddScoped<ISessionScopeProvider>(sp => new SessionScopeProvider(sp.GetRequiredService<AgentProcessManager>(), new WorkingAgentSettingsLoader()))
            .AddSingleton<PluginRuntimeSupervisor>().AddSingleton<IInstallablePluginCatalog>(sp => sp.GetRequiredService<PluginRuntimeSupervisor>());
        services.AddOptions<AgentProcessOptions>();
        services.AddOptions<PluginRuntimeOptions>();
        services.Configure<ChannelOptions>(_ => { });
        return services.BuildServiceProvider();
    }

    [Fact]
    public async Task Each_tool_class_answers_a_call()
    {
        await using var host = Host();
        using var scope = host.CreateScope();
        var folder = Programs.NewFolder();
        var doc = Path.Combine(folder, "plan.md");
        File.WriteAllText(doc, "# Plan\n\nThe garden gets tomatoes and basil this spring.\n");

        var memorized = await host.GetRequiredService<VaultManagementTools>().MemorizeFile(doc);
        Assert.True(memorized.Success, memorized.Error);
        var found = await host.GetRequiredService<SearchRetrievalTools>().SearchKnowledge("tomatoes basil", strategy: "keyword");
        Assert.True(found.Success, found.Error);
        Assert.Contains(found.Results, r => r.SourcePath == doc);
        Assert.True((await host.GetRequiredService<AnalysisTools>().GetStatus()).Success);
        Assert.True((await host.GetRequiredService<FileSearchTools>().GetSearchIndexStats()).Success);

        var table = Path.Combine(folder, "spend.csv");
        var appended = await host.GetRequiredService<RecordTableTools>().AppendRecord(table, """{"date":"2026-09-12","amount":"12"}""");
        Assert.True(appended.Success, appended.Error);
        Assert.Equal(["date,amount", "2026-09-12,12"], File.ReadAllLines(table));

        Assert.False((await host.GetRequiredService<MediaTools>().Transcribe(Path.Combine(folder, "missing.wav"))).Success);
        Assert.False((await scope.ServiceProvider.GetRequiredService<CapabilityTools>().FindCapability("send a message")).Success);
        Assert.False(scope.ServiceProvider.GetRequiredService<HandOffTools>().HandOff(doc).Success);
    }
}
