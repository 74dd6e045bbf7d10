/*
 * Forwards every public call unchanged to one of three helpers: VaultManagementTools,
 * SearchRetrievalTools or AnalysisTools. All three are built from the same IServiceScopeFactory,
 * so they resolve their services from one container. CreateForTests builds a small container from
 * services the caller passes in, then goes through the ordinary constructor, so tests exercise the
 * same wiring as the host.
 */
using DalraDex.Rag.Options;
using DalraDex.Rag.Services;
using DalraDex.Search;
using DalraDex.Mcp.Sessions;
using Microsoft.Extensions.DependencyInjection;

namespace DalraDex.Mcp.Tools;

/// <summary>
/// Thin facade that delegates each call to a focused tool class.
/// </summary>
public sealed class FilerHostTools
{
    private readonly VaultManagementTools _vault;
    private readonly SearchRetrievalTools _search;
    private readonly AnalysisTools _analysis;

    /// <summary>
    /// Each helper is created once per facade instance, and all three receive the same factory;
    /// each decides for itself what to resolve from that factory and when.
    /// </summary>
    public FilerHostTools(IServiceScopeFactory scopeFactory)
    {
        _vault = new VaultManagementTools(scopeFactory);
        _search = new SearchRetrievalTools(scopeFactory);
        _analysis = new AnalysisTools(scopeFactory);
    }

    public static FilerHostTools CreateForTests(
        FilerVaultService vaultService,
        FilerSearchService searchService,
        FilerQAService qaService,
        FilerFileAnalyzer fileAnalyzer,
        IFileSearchService? fileSearchService = null,
        FilerRagOptions? ragOptions = null,
        ISessionScopeProvider? sessionScopeProvider = null)
    {
        // Each passed instance is registered as a singleton, so every scope the helpers open
        // resolves that exact object rather than a new one.
        var services = new ServiceCollection();
        services.AddSingleton(vaultService);
        services.AddSingleton(searchService);
        services.AddSingleton(qaService);
        services.AddSingleton(fileAnalyzer);
        // Registered as IOptions<FilerRagOptions>; when ragOptions is null, a default
        // FilerRagOptions is used, so the options are always present in the container.
        services.AddSingleton(Microsoft.Extensions.Options.Options.Create(ragOptions ?? new FilerRagOptions()));
        // The two optional services are registered only when given; when they are null, the
        // container simply has no entry for that type.
        if (fileSearchService is not null)
            services.AddSingleton(fileSearchService);
        if (sessionScopeProvider is not null)
            services.AddSingleton(sessionScopeProvider);

        // BuildServiceProvider registers IServiceScopeFactory itself, which is why the
        // GetRequiredService call below succeeds even though that type is never added above.
        var provider = services.BuildServiceProvider();
        return new FilerHostTools(provider.GetRequiredService<IServiceScopeFactory>());
    }

    // ── Vault management ────────────────────────────────────────────

    public Task<MemorizeFileResult> MemorizeFile(string filePath, CancellationToken ct = default) =>
        _vault.MemorizeFile(filePath, ct);

    public Task<UnmemorizeFileResult> UnmemorizeFile(string filePath, CancellationToken ct = default) =>
        _vault.UnmemorizeFile(filePath, ct);

    public Task<ListMemorizedResult> ListMemorized(CancellationToken ct = default) =>
        _vault.ListMemorized(ct);

    public Task<SyncCheckListResult> SyncCheck(CancellationToken ct = default) =>
        _vault.SyncCheck(ct);

    public Task<VaultStatsResult> GetVaultStats(CancellationToken ct = default) =>
        _vault.GetVaultStats(ct);

    public Task<MemorizeFilesResult> MemorizeFiles(string[] filePaths, CancellationToken ct = default) =>
        _vault.MemorizeFiles(filePaths, ct);

    public Task<MemorizeWebPageResult> MemorizeWebPage(string url, CancellationToken ct = default) =>
        _vault.MemorizeWebPage(url, ct);

    // ── Search and retrieval ────────────────────────────────────────

    public Task<SearchKnowledgeResult> SearchKnowledge(
        string query, int maxResults = 10, float minScore = 0f,
        string? pathScope = null, string? strategy = null, string? fileTypes = null,
        CancellationToken ct = default) =>
        _search.SearchKnowledge(query, maxResults, minScore, pathScope, strategy, fileTypes, ct);

    public Task<DocumentOutlineResult> GetDocumentOutline(string filePath, CancellationToken ct = default) =>
        _search.GetDocumentOutline(filePath, ct);

    public Task<SimilarDocumentsResult> FindSimilarDocuments(
        string filePath, int maxResults = 5, float minScore = 0f,
        string? pathScope = null, CancellationToken ct = default) =>
        _search.FindSimilarDocuments(filePath, maxResults, minScore, pathScope, ct);

    // ── Analysis (standalone) ───────────────────────────────────────

    public Task<StatusResult> GetStatus(CancellationToken ct = default) =>
        _analysis.GetStatus(ct);

    public Task<FileInfoResult> GetFileInfo(string filePath, CancellationToken ct = default) =>
        _analysis.GetFileInfo(filePath, ct);

    /// <summary>
    /// This is the only forward here that is synchronous and takes no cancellation token; every
    /// other method returns a Task.
    /// </summary>
    public AnalyzeFileResult AnalyzeFile(string filePath) =>
        _analysis.AnalyzeFile(filePath);

    /// <summary>
    /// The defaults are passed straight through: up to 10 pairs, with filtering applied unless
    /// skipFiltering is true.
    /// </summary>
    public Task<GenerateQAResult> GenerateQA(string filePath, int maxPairs = 10, bool skipFiltering = false, CancellationToken ct = default) =>
        _analysis.GenerateQA(filePath, maxPairs, skipFiltering, ct);
}
