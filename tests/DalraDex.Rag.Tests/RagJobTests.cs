using DalraDex.Rag.Services;
using FluxFeed.Domain.Enums;
using FluxFeed.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace DalraDex.Rag.Tests;

/// <summary>The jobs the host's tools run on the RAG side, through <c>AddFilerRag</c>'s services.</summary>
public sealed class RagJobTests
{
    private const string Apples = "Apple orchards in autumn\nThe harvest of apples starts when the orchard trees drop ripe fruit.\n";
    private const string Rockets = "Rocket launch notes\nThe rocket reached orbit after the second stage burn and the launch crew cheered.\n";
    private const string Whales = "# Whales\n\nBlue whales sing across the ocean; their songs travel for hundreds of kilometres.\n";

    private static async Task<(RagHost Host, string Apples, string Rockets, string Whales)> MemorizedAsync()
    {
        var host = await RagHost.StartAsync();
        var paths = (host.Write("apples.txt", Apples), host.Write("rockets.txt", Rockets), host.Write("whales.md", Whales));
        foreach (var path in new[] { paths.Item1, paths.Item2, paths.Item3 })
        {
            var result = await host.CallAsync<FilerVaultService, MemorizeResult>(v => v.MemorizeFileAsync(path));
            Assert.True(result.Success, result.Error);
        }
        return (host, paths.Item1, paths.Item2, paths.Item3);
    }

    private static Task<FilerSearchResult> SearchAsync(RagHost host, string query)
        => host.CallAsync<FilerSearchService, FilerSearchResult>(s => s.SearchAsync(query, topK: 5));

    [Fact]
    public async Task Memorized_files_are_searchable_and_the_matching_one_comes_first()
    {
        var (host, _, rockets, whales) = await MemorizedAsync();
        await using var _ = host;

        var byRocket = await SearchAsync(host, "rocket launch orbit");
        var byWhale = await SearchAsync(host, "whales ocean songs");

        Assert.True(byRocket.Success, byRocket.Error);
        Assert.Equal(rockets, byRocket.Items[0].SourcePath);
        Assert.Equal(whales, byWhale.Items[0].SourcePath);
    }

    [Fact]
    public async Task An_unmemorized_file_is_gone_from_search()
    {
        var (host, _, rockets, _) = await MemorizedAsync();
        await using var _ = host;

        Assert.True(await host.CallAsync<FilerVaultService, bool>(v => v.UnmemorizeFileAsync(rockets)));

        var result = await SearchAsync(host, "rocket launch orbit");
        Assert.DoesNotContain(result.Items, i => i.SourcePath == rockets);
    }

    [Fact]
    public async Task A_section_read_whole_carries_no_notice_to_read_on()
    {
        await using var host = await RagHost.StartAsync();
        var guide = host.Write("guide.md", "# One\n\nFirst part.\n\n# Two\n\nSecond part.\n");
        Assert.True((await host.CallAsync<FilerVaultService, MemorizeResult>(v => v.MemorizeFileAsync(guide))).Success);

        var first = await host.CallAsync<FilerVaultService, string>(v => v.ReadDocumentSectionAsync(guide, 0));

        Assert.Contains("First part.", first);
        Assert.DoesNotContain("truncated", first);
    }

    [Fact]
    public async Task Sync_check_reports_a_file_changed_after_it_was_memorized()
    {
        var (host, apples, _, _) = await MemorizedAsync();
        await using var _ = host;
        File.AppendAllText(apples, "Pears too.\n");
        File.SetLastWriteTimeUtc(apples, DateTime.UtcNow.AddMinutes(5));

        var results = await host.CallAsync<SyncCheckService, IReadOnlyList<SyncCheckResult>>(s => s.CheckAllAsync());

        var changed = Assert.Single(results);
        Assert.Equal((apples, "changed"), (changed.SourcePath, changed.Status));
    }

    [Fact]
    public async Task On_start_only_the_entries_marked_stale_are_memorized_again()
    {
        var (host, apples, rockets, _) = await MemorizedAsync();
        await using var _ = host;
        using var scope = host.Services.CreateScope();
        var vault = scope.ServiceProvider.GetRequiredService<IVault>();
        var stale = (await vault.GetAsync(rockets))!;
        stale.MarkStale();
        stale.SaveMetadata();
        var applesProcessed = (await vault.GetAsync(apples))!.LastProcessedAt;

        var service = new StaleReindexService(host.Services, NullLogger<StaleReindexService>.Instance, TimeSpan.Zero);
        await service.StartAsync(default);
        await service.ExecuteTask!;

        Assert.Equal(SyncStatus.Synced, (await vault.GetAsync(rockets))!.SyncStatus);
        Assert.Equal(applesProcessed, (await vault.GetAsync(apples))!.LastProcessedAt);
    }

    [Fact]
    public async Task The_answer_comes_from_the_local_model_with_the_retrieved_document_as_context()
    {
        var (host, _, rockets, _) = await MemorizedAsync();
        await using var _ = host;

        var answer = await host.CallAsync<FilerChatService, ChatResult>(c => c.ChatWithSourcesAsync("When did the rocket reach orbit?"));

        Assert.Equal(RetrievalStatus.Answerable, answer.RetrievalStatus);
        Assert.Equal(rockets, answer.Sources[0].SourcePath);
        Assert.Contains("When did the rocket reach orbit?", answer.Content);
        Assert.Contains(rockets, answer.Content);
        Assert.Contains("second stage burn", answer.Content);
    }

    [Fact]
    public async Task QA_generation_makes_pairs_from_a_memorized_document()
    {
        await using var host = await RagHost.StartAsync();
        // The stand-in model answers with the text it was given, so the document carries its own pairs.
        var faq = host.Write("faq.md", "# FAQ\n\n[{\"question\": \"What colour is the library door?\", \"answer\": \"The library door is green.\"}]\n");
        Assert.True((await host.CallAsync<FilerVaultService, MemorizeResult>(v => v.MemorizeFileAsync(faq))).Success);

        var qa = await host.CallAsync<FilerQAService, FilerQAResult>(q => q.GenerateQAAsync(faq, maxPairs: 3));

        Assert.True(qa.Success, qa.Error);
        var pair = Assert.Single(qa.QAPairs);
        Assert.Equal(("What colour is the library door?", "The library door is green."), (pair.Question, pair.Answer));
    }

    [Fact]
    public async Task AddFilerRag_registers_the_services_the_host_injects_media_included()
    {
        await using var host = await RagHost.StartAsync();
        using var scope = host.Services.CreateScope();
        Type[] injected =
        [
            typeof(Media.MediaService), typeof(Media.TranscriptionService), typeof(Media.FfmpegProvisioner),
            typeof(Media.ILocalVisionRuntime), typeof(Media.MediaInstallRequests), typeof(Media.Worker.MediaWorkerClient),
            typeof(Microsoft.Extensions.Options.IOptions<Media.MediaRuntimeOptions>), typeof(FilerEvalService),
            typeof(FilerFileAnalyzer), typeof(FilerSiteExplorerService), typeof(IKnowledgeBaseFiles), typeof(VaultSyncService),
            typeof(VaultChangeBus), typeof(EmbeddingIdentityDetector), typeof(RerankerInstaller), typeof(LocalInferenceGate),
        ];

        Assert.All(injected, t => Assert.NotNull(scope.ServiceProvider.GetRequiredService(t)));
    }

    [Fact]
    public async Task A_missing_or_unsupported_file_is_refused()
    {
        await using var host = await RagHost.StartAsync();
        var missing = Path.Combine(host.Files, "nowhere.txt");
        var unsupported = host.Write("data.xyz", "not a document");

        var notFound = await host.CallAsync<FilerVaultService, MemorizeResult>(v => v.MemorizeFileAsync(missing));
        var refused = await host.CallAsync<FilerVaultService, MemorizeResult>(v => v.MemorizeFileAsync(unsupported));

        Assert.Equal((false, $"File not found: {missing}"), (notFound.Success, notFound.Error));
        Assert.Equal((false, "File format '.xyz' is not supported for memorization"), (refused.Success, refused.Error));
    }
}
