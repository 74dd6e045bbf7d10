/*
 * Resolves each MCP tool class from a hand-wired ServiceProvider and checks that it answers a
 * call. The calls cover memorizing and searching a document, status and index stats, appending a
 * CSV record, and media, capability and hand-off calls that are expected to fail. Further tests
 * cover a file find inside an index-excluded folder, blank-path refusals, and an audio conversion
 * that versions the file it overwrites. Host takes in-memory settings and an optional index root,
 * and each test works in its own folders from Programs.NewFolder.
 */
using DalraDex.Mcp.Channels;
using DalraDex.Mcp.Hosting;
using DalraDex.Mcp.Plugins;
using DalraDex.Mcp.Plugins.Runtime;
using DalraDex.Mcp.Sessions;
using DalraDex.Mcp.Tools;
using DalraDex.Mcp.WorkingAgent.AgentTree;
using DalraDex.Mcp.WorkingAgent.Delegation;
using DalraDex.Mcp.Versions;
using DalraDex.Rag.Extensions;
using DalraDex.Search;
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
    /// <summary>
    /// Settings are key/value pairs bound in memory, so a test passes only the keys it needs, with
    /// array entries written as "...:ExcludedPaths:0". When indexRoot is given, FolderRoot becomes
    /// the IIndexRootProvider; otherwise none is registered here.
    /// </summary>
    private static ServiceProvider Host(string? indexRoot = null, params (string Key, string? Value)[] settings)
    {
        var config = new ConfigurationBuilder().AddInMemoryCollection(settings.Select(s => KeyValuePair.Create(s.Key, s.Value))).Build();
        var services = new ServiceCollection().AddLogging().AddSingleton<IConfiguration>(config);
        if (indexRoot is not null)
            services.AddSingleton<IIndexRootProvider>(new FolderRoot(indexRoot));
        services.AddFilerRag(config).AddFilerSearch(config);
        // The oops binary is resolved once from config while the services are registered, so a
        // test that needs a particular binary passes FilerVersions:BinaryPath to Host.
        services.AddSingleton(OopsBinary.Resolve(config)).AddSingleton<FileVersionService>().AddSingleton<IPreReplaceVersioning, HostOutputVersioning>();
        // ISessionScopeProvider is the one scoped registration, built per scope from the shared
        // AgentProcessManager. IInstallablePluginCatalog resolves to the same
        // PluginRuntimeSupervisor singleton, not a second instance.
        services.AddSingleton<VaultManagementTools>().AddSingleton<SearchRetrievalTools>().AddSingleton<AnalysisTools>()
            .AddSingleton<FileSearchTools>().AddSingleton<MediaTools>().AddSingleton<RecordTableTools>()
            .AddSingleton<CapabilityTools>().AddSingleton<HandOffTools>().AddSingleton<HandOffOffers>()
            .AddSingleton<ChannelRegistry>().AddSingleton<AgentProcessManager>().AddSingleton<HostCredentials>()
            .AddSingleton<PluginInstallRequests>().AddScoped<ISessionScopeProvider>(sp => new SessionScopeProvider(sp.GetRequiredService<AgentProcessManager>(), new WorkingAgentSettingsLoader()))
            .AddSingleton<PluginRuntimeSupervisor>().AddSingleton<IInstallablePluginCatalog>(sp => sp.GetRequiredService<PluginRuntimeSupervisor>());
        // Registers these options so that IOptions of each resolves with default values.
        // ChannelOptions gets an empty configure step for the same purpose.
        services.AddOptions<AgentProcessOptions>();
        services.AddOptions<PluginRuntimeOptions>();
        services.Configure<ChannelOptions>(_ => { });
        return services.BuildServiceProvider();
    }

    [Fact]
    public async Task Each_tool_class_answers_a_call()
    {
        // CapabilityTools and HandOffTools are resolved from this scope below, because the session
        // scope provider is registered as scoped. The other tools come from the root provider.
        await using var host = Host();
        using var scope = host.CreateScope();
        var folder = Programs.NewFolder();
        var doc = Path.Combine(folder, "plan.md");
        File.WriteAllText(doc, "# Plan\n\nThe garden gets tomatoes and basil this spring.\n");

        var memorized = await host.GetRequiredService<VaultManagementTools>().MemorizeFile(doc);
        Assert.True(memorized.Success, memorized.Error);
        // The keyword strategy must find the memorized file by its exact source path.
        var found = await host.GetRequiredService<SearchRetrievalTools>().SearchKnowledge("tomatoes basil", strategy: "keyword");
        Assert.True(found.Success, found.Error);
        Assert.Contains(found.Results, r => r.SourcePath == doc);
        Assert.True((await host.GetRequiredService<AnalysisTools>().GetStatus()).Success);
        Assert.True((await host.GetRequiredService<FileSearchTools>().GetSearchIndexStats()).Success);

        var table = Path.Combine(folder, "spend.csv");
        // The record is given as a JSON object. The new CSV gets a header from its keys followed
        // by one row of its values, as the assertion below shows.
        var appended = await host.GetRequiredService<RecordTableTools>().AppendRecord(table, """{"date":"2026-09-12","amount":"12"}""");
        Assert.True(appended.Success, appended.Error);
        Assert.Equal(["date,amount", "2026-09-12,12"], File.ReadAllLines(table));

        // These last three calls are expected to fail here: a missing audio file, a capability
        // request and a hand-off. The test only checks that each one answers.
        Assert.False((await host.GetRequiredService<MediaTools>().Transcribe(Path.Combine(folder, "missing.wav"))).Success);
        Assert.False((await scope.ServiceProvider.GetRequiredService<CapabilityTools>().FindCapability("send a message")).Success);
        Assert.False(scope.ServiceProvider.GetRequiredService<HandOffTools>().HandOff(doc).Success);
    }

    [Fact]
    public async Task Find_files_looks_through_a_folder_the_index_excludes()
    {
        var root = Programs.NewFolder();
        var archive = Directory.CreateDirectory(Path.Combine(root, "archive")).FullName;
        File.WriteAllText(Path.Combine(archive, "report-2024.txt"), "x");
        // The archive folder lies under the index root but is excluded by settings. The loop
        // waits, with no time limit of its own, until indexing has finished and monitoring has
        // started.
        await using var host = Host(root, ("FileSearch:Indexing:ExcludedPaths:0", archive));
        var index = host.GetRequiredService<IFileSearchService>();
        await index.StartIndexingAsync();
        while (index.IsIndexing || !index.IsMonitoring)
            await Task.Delay(50);

        // FindFiles, given the excluded folder as basePath, still finds the file by part of its
        // name.
        var found = await host.GetRequiredService<FileSearchTools>().FindFiles("report", basePath: archive);
        Assert.True(found.Success, found.Error);
        Assert.Equal("report-2024.txt", Assert.Single(found.Items).FileName);
    }

    [Fact]
    public async Task A_blank_file_path_is_refused_plainly_and_a_batch_goes_on_with_the_rest()
    {
        await using var host = Host();
        var vault = host.GetRequiredService<VaultManagementTools>();
        var doc = Path.Combine(Programs.NewFolder(), "plan.md");
        File.WriteAllText(doc, "# Plan\n\nTomatoes and basil.\n");

        // An empty path and a whitespace-only path get the same refusal text. Depending on the
        // tool, it comes back through Error, through Message, or as a string prefixed "Error: ".
        Assert.Equal(ToolPathRefusal.Blank, (await vault.MemorizeFile("")).Error);
        Assert.Equal(ToolPathRefusal.Blank, (await vault.UnmemorizeFile(" ")).Message);
        Assert.Equal($"Error: {ToolPathRefusal.Blank}", await host.GetRequiredService<SearchRetrievalTools>().ReadDocument(""));
        Assert.Equal(ToolPathRefusal.Blank, host.GetRequiredService<AnalysisTools>().AnalyzeFile("").Error);
        // The blank entry fails on its own while the real file is memorized. Items keep input
        // order, so the refusal sits at index 0.
        var batch = await vault.MemorizeFiles(["", doc]);
        Assert.Equal((1, 1), (batch.SuccessCount, batch.FailedCount));
        Assert.Equal(ToolPathRefusal.Blank, batch.Items[0].Error);
    }

    [Fact]
    public async Task Convert_audio_over_an_existing_file_keeps_a_version_of_it()
    {
        // ffmpeg where the media runtime keeps it: a stand-in script that copies the input to the output.
        var runtimes = Programs.NewFolder();
        // The script placed under runtimes/ffmpeg/<version>/ takes the argument after -i as its
        // input. It shifts until one argument is left and copies the input to that last one, the
        // output path.
        var ffmpeg = Path.Combine(Directory.CreateDirectory(Path.Combine(runtimes, "ffmpeg", "8.1.2")).FullName, "ffmpeg");
        File.WriteAllText(ffmpeg, "#!/bin/sh\nwhile [ $# -gt 1 ]; do [ \"$1\" = -i ] && in=\"$2\"; shift; done\ncp \"$in\" \"$1\"\n");
        // SetUnixFileMode is not supported on Windows, so this test runs only on Unix-like
        // systems.
        File.SetUnixFileMode(ffmpeg, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        await using var host = Host(null, ("MediaRuntime:RuntimesBasePath", runtimes), ("FilerVersions:BinaryPath", Programs.Oops));
        var folder = Programs.NewFolder();
        // The folder gets a .filer directory before conversion, and its history is read back later
        // through FileVersionService.StoreFor(folder).
        Directory.CreateDirectory(Path.Combine(folder, ".filer"));
        var mp3 = Path.Combine(folder, "talk.mp3");
        File.WriteAllText(mp3, "older take");
        File.WriteAllText(Path.Combine(folder, "talk.wav"), "new take");

        var converted = await host.GetRequiredService<MediaTools>().ConvertAudio(Path.Combine(folder, "talk.wav"));
        Assert.True(converted.Success, converted.Error);
        Assert.Equal("new take", File.ReadAllText(mp3));
        // Exactly one version is kept, that of the overwritten mp3. "older take" is 10 characters,
        // hence Size 10.
        var kept = Assert.Single(await host.GetRequiredService<FileVersionService>().HistoryAsync(FileVersionService.StoreFor(folder), mp3));
        Assert.Equal(10, kept.Size);
    }

    /// <summary>
    /// Hands the index a single folder: IndexRoots gets an empty first list and the given folder as
    /// the only entry of the second.
    /// </summary>
    private sealed class FolderRoot(string folder) : IIndexRootProvider
    {
        public Task<IndexRoots> GetRootsAsync(CancellationToken ct = default) => Task.FromResult(new IndexRoots([], [folder]));
    }
}
