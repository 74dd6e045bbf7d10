/*
 * Each test gets a fresh temporary folder, seeded in the constructor and deleted in Dispose, since
 * xUnit makes a new instance for every test. StartAsync builds an empty host with in-memory
 * settings, fake logging, a root provider that hands in the folder and AddFilerSearch, then starts
 * it and waits for the first indexing pass to finish. NamesAsync and ChangesAsync turn the async
 * streams into sorted file names or (path, change) pairs, and UntilAsync polls conditions that
 * depend on the watcher or the scheduler, with a 15-second deadline. The last test uses
 * StandardFileSearchService on its own, with no host.
 */
using DalraDex.Search;
using DalraDex.Search.Extensions;
using DalraDex.Search.Implementations;
using DalraDex.Search.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Logging.Testing;
using Microsoft.Extensions.Options;

namespace DalraDex.Search.Tests;

/// <summary>
/// File-name search as filer-host wires it: AddFilerSearch on a host, indexing started by the host,
/// over a temporary folder handed in as the index root (the host hands in its channel folders the same way).
/// </summary>
public sealed class FileSearchTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("filer-search-").FullName;

    public FileSearchTests()
    {
        // Seeds two text files and a Markdown file under docs and a source file under src.
        Write("docs/report-2024.txt", "quarterly");
        Write("docs/notes.md", "n");
        Write("src/Main.cs", "class Main {}");
        // The dot-named folder is hidden from the index, so this file never matches "report".
        Write(".cache/report-old.txt", "hidden");
        // Indexed unless a test excludes the bin extension, as the first test does.
        Write("media/clip.bin", "excluded by extension");
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task Finds_files_by_name_glob_and_regex_within_what_the_options_index()
    {
        // ExcludedExtensions binds as a list, so its first entry takes the key suffix ":0".
        await using var host = await StartAsync(("FileSearch:Indexing:ExcludedExtensions:0", "bin"));
        var search = host.Services.GetRequiredService<IFileSearchService>();

        // Plain text matches a file name case-insensitively, so "REPORT" finds the report file but
        // not the one in the hidden folder.
        Assert.Equal(["report-2024.txt"], await NamesAsync(search, new() { SearchText = "REPORT" }));
        // A pattern with a wildcard is matched as a glob over the name.
        Assert.Equal(["notes.md"], await NamesAsync(search, new() { SearchText = "*.md" }));
        // A regex is anchored to the whole name and is still case-insensitive by default.
        Assert.Equal(["Main.cs"], await NamesAsync(search, new() { SearchText = @"^main\.cs$", UseRegex = true }));
        // With CaseSensitive set, lower-case "main" no longer matches Main.cs.
        Assert.Empty(await NamesAsync(search, new() { SearchText = "main", CaseSensitive = true }));
        // The bin exclusion keeps clip.bin out of the index entirely.
        Assert.Empty(await NamesAsync(search, new() { SearchText = "clip" }));
        // No text, a base path with a trailing slash and no subdirectories gives only the
        // top-level folders, and the hidden one is left out.
        Assert.Equal(["docs", "media", "src"],
            await NamesAsync(search, new() { BasePath = _root + "/", IncludeDirectories = true, IncludeSubdirectories = false }));
        // FileNameOnly false matches against the full path, so "/docs/" selects files under docs.
        // Extensions are accepted with or without a dot, and the docs folder itself is not
        // returned even with IncludeDirectories set.
        Assert.Equal(["notes.md", "report-2024.txt"],
            await NamesAsync(search, new() { SearchText = "/docs/", FileNameOnly = false, IncludeDirectories = true, Extensions = ["md", ".txt"], SearchLocations = [_root] }));
    }

    [Fact]
    public async Task Created_renamed_and_deleted_files_show_up_as_changes_and_in_the_index()
    {
        await using var host = await StartAsync();
        var search = host.Services.GetRequiredService<IFileSearchService>();
        var created = Write("docs/draft.txt", "v1");
        var renamed = Path.Combine(_root, "docs", "final.txt");

        // The watcher reports asynchronously, so the test polls until the creation shows up.
        await UntilAsync(async () => (await ChangesAsync(search)).Contains((created, FileChangeType.Created)));
        Assert.Equal(["draft.txt"], await NamesAsync(search, new() { SearchText = "draft" }));

        File.Move(created, renamed);
        // A rename is reported under the new path, and the old name leaves the index.
        await UntilAsync(async () => (await ChangesAsync(search)).Contains((renamed, FileChangeType.Renamed)));
        Assert.Empty(await NamesAsync(search, new() { SearchText = "draft" }));

        File.Delete(renamed);
        await UntilAsync(async () => (await ChangesAsync(search)).Contains((renamed, FileChangeType.Deleted)));
        Assert.Empty(await NamesAsync(search, new() { SearchText = "final" }));

        // Scoping the change list to src hides every change made in docs.
        Assert.Empty(await ChangesAsync(search, [Path.Combine(_root, "src")]));
    }

    [Fact]
    public async Task Statistics_count_what_is_indexed_and_report_a_cap()
    {
        await using (var host = await StartAsync())
        {
            var stats = await host.Services.GetRequiredService<IFileSearchService>().GetStatisticsAsync();
            // docs, report-2024.txt, notes.md, src, Main.cs, media, clip.bin; .cache is hidden.
            Assert.Equal(7, stats.TotalIndexedFiles);
            // The hosted service reports the FastFind engine, unlike the standard fallback in the
            // last test.
            Assert.Equal("FastFind", stats.EngineType);
            Assert.True(stats.IsMonitoring);
            Assert.False(stats.IndexCapReached);
            Assert.NotNull(stats.LastIndexedAt);
        }

        // A cap of 3 against the 7 indexable entries stops the count at 3 and sets
        // IndexCapReached.
        await using (var capped = await StartAsync(("FileSearch:Indexing:MaxFileCount", "3")))
        {
            var stats = await capped.Services.GetRequiredService<IFileSearchService>().GetStatisticsAsync();
            Assert.Equal(3, stats.TotalIndexedFiles);
            Assert.True(stats.IndexCapReached);
        }
    }

    [Fact]
    public async Task A_rebuild_starts_over_from_the_disk()
    {
        // With monitoring off, the watcher cannot add late.txt; only a rebuild can.
        await using var host = await StartAsync(("FileSearch:Indexing:EnableMonitoring", "false"));
        var search = host.Services.GetRequiredService<IFileSearchService>();
        Assert.False(search.IsMonitoring);
        Write("docs/late.txt", "after the first pass");
        File.Delete(Path.Combine(_root, "docs", "notes.md"));
        Assert.Empty(await NamesAsync(search, new() { SearchText = "late" }));

        // What rebuild_search_index does.
        await search.StopIndexingAsync();
        await search.StartIndexingAsync();
        // StartIndexingAsync may return before the pass ends, so the test waits for IsIndexing to
        // clear.
        await UntilAsync(() => Task.FromResult(!search.IsIndexing));

        Assert.Equal(["late.txt"], await NamesAsync(search, new() { SearchText = "late" }));
        // notes.md was deleted before the rebuild, so the new pass no longer holds it.
        Assert.Empty(await NamesAsync(search, new() { SearchText = "notes" }));
    }

    [Fact]
    public async Task Scheduled_reindex_and_statistics_run_on_their_cron()
    {
        // Monitoring is off, so late.txt can reach the index only through the scheduled reindex
        // that runs every second.
        await using var host = await StartAsync(
            ("FileSearch:Indexing:EnableMonitoring", "false"),
            ("FileSearch:Scheduling:ReindexExpression", "@every 1s"),
            ("FileSearch:Scheduling:StatisticsExpression", "@every 1s"));
        var search = host.Services.GetRequiredService<IFileSearchService>();
        Write("docs/late.txt", "after the first pass");

        await UntilAsync(async () => (await NamesAsync(search, new() { SearchText = "late" })).Count == 1);
        // AddFakeLogging registers the collector, which lets the test read the messages the
        // schedule logs.
        var logs = host.Services.GetRequiredService<FakeLogCollector>();
        await UntilAsync(() => Task.FromResult(logs.GetSnapshot().Any(r => r.Message.StartsWith("Index statistics: totalFiles="))));
        // Checked after the statistics message appears, by which time the reindex job has logged
        // its start.
        Assert.Contains(logs.GetSnapshot(), r => r.Message.StartsWith("Scheduled re-index started (trigger=file-search:reindex"));
    }

    [Fact]
    public async Task An_empty_or_invalid_pattern_is_refused()
    {
        await using var host = await StartAsync();
        var search = host.Services.GetRequiredService<IFileSearchService>();

        // The index answers neither a search for nothing in particular nor a broken regex.
        Assert.Empty(await NamesAsync(search, new() { SearchText = "" }));
        // A broken regex yields no results from the index rather than an exception.
        Assert.Empty(await NamesAsync(search, new() { SearchText = "report(", UseRegex = true }));

        // The folder walk that find_files falls back to throws, and find_files reports it as an invalid pattern.
        Assert.ThrowsAny<ArgumentException>(() => FileNameMatcher.BuildPattern("report(", useRegex: true, caseSensitive: false));
        // Enumerate is lazy, so ToList is needed to make the walk run and throw.
        Assert.ThrowsAny<ArgumentException>(() => ScopeWalker.Enumerate(
            new FileSearchQuery { SearchText = "[", UseRegex = true, BasePath = _root }, ScopeWalkOptions.Default, new ScopeWalkProgress()).ToList());
    }

    [Fact]
    public async Task The_standard_fallback_walks_only_a_given_scope()
    {
        // Default options and no host, so nothing is indexed in the background.
        await using var standard = new StandardFileSearchService(Options.Create(new FileSearchOptions()), NullLoggerFactory.Instance);

        // Without a base path there is no scope to walk, so nothing is found.
        Assert.Empty(await NamesAsync(standard, new() { SearchText = "report" }));
        // With a base path the folder is walked; the glob finds the report file, and the copy in
        // the hidden folder is not returned.
        Assert.Equal(["report-2024.txt"], await NamesAsync(standard, new() { SearchText = "report*", BasePath = _root }));
        var enumerated = await standard.EnumerateAsync(_root, new EnumerateOptions { Extensions = ["md", ".cs"] }).ToListAsync();
        Assert.Equal(["Main.cs", "notes.md"], enumerated.Select(r => r.FileName).Order());
        // The standard service keeps no index, so its count stays 0.
        Assert.Equal(0, (await standard.GetStatisticsAsync()).TotalIndexedFiles);
    }

    /// <summary>
    /// Settings come in as key and value pairs, so each test passes only the options it changes.
    /// </summary>
    private async Task<RunningHost> StartAsync(params (string Key, string Value)[] settings)
    {
        var builder = Host.CreateEmptyApplicationBuilder(new HostApplicationBuilderSettings());
        // The cast to a nullable string matches the value type that in-memory configuration
        // expects.
        builder.Configuration.AddInMemoryCollection(settings.Select(s => KeyValuePair.Create(s.Key, (string?)s.Value)));
        builder.Logging.AddFakeLogging();
        // The host's index roots come from this provider, so indexing covers only the test folder.
        builder.Services.AddSingleton<IIndexRootProvider>(new FolderRoots(_root));
        builder.Services.AddFilerSearch(builder.Configuration);
        var host = builder.Build();
        await host.StartAsync();

        var search = host.Services.GetRequiredService<IFileSearchService>();
        // Waiting for the first pass to finish keeps searches from running against a partly built
        // index.
        await UntilAsync(async () => (await search.GetStatisticsAsync()) is { IsIndexing: false, LastIndexedAt: not null });
        return new RunningHost(host);
    }

    private string Write(string relative, string content)
    {
        var path = Path.Combine(_root, relative);
        // Creates any missing parent folders, such as docs or a new subfolder, before writing.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    private static async Task<List<string>> NamesAsync(IFileSearchService search, FileSearchQuery query) =>
        [.. (await search.SearchAsync(query).ToListAsync()).Select(r => r.FileName).Order(StringComparer.Ordinal)];

    private static async Task<List<(string, FileChangeType)>> ChangesAsync(IFileSearchService search, IReadOnlyList<string>? scopes = null) =>
        [.. (await search.GetRecentChangesAsync(TimeSpan.FromMinutes(5), scopes).ToListAsync()).Select(c => (c.FullPath, c.ChangeType))];

    private static async Task UntilAsync(Func<Task<bool>> condition)
    {
        // The condition is polled every 50 ms, and the test fails once 15 seconds pass without it
        // holding.
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "condition not met in 15 s");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Stops the host first, then disposes it asynchronously.
    /// </summary>
    private sealed class RunningHost(IHost host) : IAsyncDisposable
    {
        public IServiceProvider Services => host.Services;

        public async ValueTask DisposeAsync()
        {
            await host.StopAsync();
            await ((IAsyncDisposable)host).DisposeAsync();
        }
    }

    private sealed class FolderRoots(string folder) : IIndexRootProvider
    {
        /// <summary>
        /// Puts the test folder in the second list of IndexRoots and leaves the first list empty.
        /// </summary>
        public Task<IndexRoots> GetRootsAsync(CancellationToken ct = default) => Task.FromResult(new IndexRoots([], [folder]));
    }
}
