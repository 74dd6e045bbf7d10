using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluxFeed.Interfaces;
using FluxImprover.QueryPreprocessing;
using Microsoft.Extensions.Logging;
using FluxIndex.Core.Application.Interfaces;

namespace DalraDex.Rag.Services;

/// <summary>
/// Service for semantic search over registered documents.
/// </summary>
/// <remarks>
/// This is the thin facade over FluxFeed's <see cref="IVault"/> — it owns filer-specific
/// post-processing only (exact-term boosting, text refinement, reranking, denylist hiding and the
/// above-scope shadow query) that FluxFeed deliberately never sees.
/// </remarks>
public sealed partial class FilerSearchService
{
    /// <summary>In-process search cache TTL (5 seconds).</summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Keyed by BuildCacheKey. A hit returns the very same FilerSearchResult instance, Items list
    /// included, to every caller within the TTL.
    /// </summary>
    private readonly ConcurrentDictionary<string, (DateTimeOffset Expires, FilerSearchResult Result)> _searchCache = new();
    private readonly FluxFeed.Interfaces.IVault _vault;
    private readonly IReranker? _reranker;
    private readonly IQueryPreprocessingService? _queryPreprocessor;
    private readonly FluxCurator.Core.ITextRefiner? _textRefiner;
    private readonly ExactTermEvidence? _exactTerms;
    private readonly FluxCurator.Core.Domain.TextRefineOptions? _textRefineOptions;
    private readonly FilerSearchOptions _options;
    private readonly ILogger<FilerSearchService> _logger;
    /// <summary>
    /// Static, so only the first non-empty strategy request per process is logged, across all
    /// instances.
    /// </summary>
    private static bool _strategyRequestLogged = false;

    /// <summary>Creates the service over <paramref name="vault"/> with the optional reranker /
    /// preprocessor wiring. Tests pass the collaborators directly; DI resolves the rest.</summary>
    public FilerSearchService(
        FluxFeed.Interfaces.IVault vault,
        ILogger<FilerSearchService> logger,
        IReranker? reranker = null,
        IQueryPreprocessingService? queryPreprocessor = null,
        FluxCurator.Core.ITextRefiner? textRefiner = null,
        FluxCurator.Core.Domain.TextRefineOptions? textRefineOptions = null,
        FilerSearchOptions? options = null,
        ExactTermEvidence? exactTerms = null)
    {
        _vault = vault;
        _logger = logger;
        _reranker = reranker;
        _queryPreprocessor = queryPreprocessor;
        _textRefiner = textRefiner;
        _textRefineOptions = textRefineOptions;
        // With no options passed, defaults apply, including timeout, fusion, rerank default and
        // shadow settings.
        _options = options ?? new FilerSearchOptions();
        _exactTerms = exactTerms;
    }

    /// <summary>
    /// Above-scope shadow query (filer consumer — left in DalraDex, not in fluxfeed).
    /// Searches unscoped with the same query and options; if the best hit lives OUTSIDE the
    /// path scope and scores higher than the best in-scope score, it is reported as a hint.
    /// Best-effort: any failure returns null without changing the scoped result.
    /// </summary>
    private async Task<AboveScopeCandidate?> FindAboveScopeCandidateAsync(
        string searchQuery, string[] pathScope, float? bestInScopeScore, VaultSearchOptions scoped, CancellationToken ct)
    {
        // The shadow search drops the path scope but keeps MinScore, strategy and fusion from the
        // scoped search. Content and metadata are skipped because only path, name and score are
        // read. TopK is forced to at least 1.
        var options = new VaultSearchOptions
        {
            TopK = Math.Max(1, _options.AboveScopeShadowTopK),
            MinScore = scoped.MinScore,
            PathScope = Array.Empty<string>(),
            IncludeContent = false,
            IncludeMetadata = false,
            SearchStrategy = scoped.SearchStrategy,
            Fusion = scoped.Fusion
        };

        VaultSearchResult shadow;
        try
        {
            shadow = await _vault.SearchAsync(searchQuery, options, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation of the token passed in is rethrown. Any other failure is logged and
            // yields no hint, leaving the scoped result untouched.
            throw;
        }
        catch (Exception ex)
        {
            LogAboveScopeShadowFailed(_logger, searchQuery, ex);
            return null;
        }

        if (shadow.Items.Count == 0) return null;

        // Only the single top shadow hit is considered. Lower-ranked out-of-scope hits are never
        // reported.
        var item = shadow.Items[0];

        // Only report when the best all-collection hit is genuinely outside the scope and
        // outscores everything inside it. (For a vector shadow the best hit is the trivial
        // max; IsUnderAnyScope covers both retrieval modes uniformly.)
        if (IsUnderAnyScope(item.SourcePath, pathScope)) return null;
        // Never surface a hint toward a path the denylist would still block.
        if (DalraDex.Security.PathDenylist.IsDenied(item.SourcePath)) return null;

        var (fileName, folder) = SplitSourcePath(item.SourcePath);
        return new AboveScopeCandidate(
            item.SourcePath,
            string.IsNullOrEmpty(item.FileName) ? fileName : item.FileName,
            item.Score,
            folder);
    }

    /// <summary>Splits a stored source path into (file name, folder). Separator-agnostic
    /// ('/' and '\' both). Preserves an explicit root marker ("C:\" or "/") as the folder.</summary>
    internal static (string FileName, string? Folder) SplitSourcePath(string sourcePath)
    {
        // Trailing separators are trimmed first, so "docs/a/" splits as ("a", "docs"). Examples:
        // "C:\docs\a.pdf" gives ("a.pdf", "C:\docs"); "C:\a.pdf" gives ("a.pdf", "C:\"); "/a.pdf"
        // gives ("a.pdf", "/"); "a.pdf" gives ("a.pdf", null).
        var trimmed = sourcePath.TrimEnd('/', '\\');
        var idx = trimmed.LastIndexOfAny(['/', '\\']);
        if (idx < 0) return (trimmed, null);
        var isRootMarker = idx == 0 || (idx == 2 && trimmed[1] == ':');
        var folder = isRootMarker ? trimmed[..(idx + 1)] : trimmed[..idx];
        return (trimmed[(idx + 1)..], folder);
    }

    /// <summary>True when <paramref name="sourcePath"/> sits at or under any of the scopes
    /// (or when a scope is blank, which means "nothing restricted").
    /// Separator-agnostic: callers deliberately pass a normalized slash path (vault paths are
    /// stored with '/'), so both sides are slash-normalized before comparing — a raw backslash
    /// scope would otherwise never prefix-match a forward-slash child path.</summary>
    internal static bool IsUnderAnyScope(string sourcePath, System.Collections.Generic.IEnumerable<string> scopes)
    {
        static string Normalize(string p) => p.Replace('\\', '/');
        var path = Normalize(sourcePath);
        foreach (var raw in scopes)
        {
            // Trailing slashes are trimmed, so "docs/" equals "docs", and a scope of "/" becomes
            // empty and counts as unrestricted. The "/" suffix on the prefix test keeps scope
            // "C:/Docs" from matching "c:/docsx/a.md", while "c:/docs/a.md" matches.
            var scope = Normalize(raw).TrimEnd('/');
            if (scope.Length == 0) return true; // no restriction
            if (path.Equals(scope, StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith(scope + "/", StringComparison.OrdinalIgnoreCase)) return true;
        }
        // An empty scope list matches nothing. SearchAsync only calls this with at least one
        // scope.
        return false;
    }

    /// <summary>Builds a cache key from all SearchAsync parameters. Ct is intentionally excluded.</summary>
    private static string BuildCacheKey(string query, int topK, float minScore, string[]? pathScope, string? strategy, bool? rerank)
    {
        // Scopes are sorted so the same set in a different order hits the same entry.
        var scopeKey = pathScope is { Length: > 0 }
            ? string.Join("|", pathScope.OrderBy(p => p))
            : string.Empty;
        // The NUL separators keep adjacent fields from running together. G9 round-trips a float,
        // so distinct minScore values never share a key.
        return $"{query}\0{topK}\0{minScore:G9}\0{scopeKey}\0{strategy}\0{rerank}";
    }

    /// <summary>Clears all cached search results. Called after index mutations (add/remove/rebuild)
    /// so subsequent searches return fresh results instead of stale cached data.</summary>
    public void InvalidateCache() => _searchCache.Clear();

    /// <summary>
    /// Searches for documents matching the query via the FluxFeed Vault.
    /// </summary>
    /// <remarks>
    /// This method maps options in, maps results out, and applies filer concerns
    /// (query preprocessing, denylist hiding, text refinement, exact-term boosting, reranking,
    /// the above-scope shadow query and a short-lived result cache).
    /// </remarks>
    public async Task<FilerSearchResult> SearchAsync(
        string query,
        int topK = 10,
        float minScore = 0.0f,
        string[]? pathScope = null,
        string? strategy = null,
        bool? rerank = null,
        CancellationToken ct = default)
    {
        // --- In-process cache check (5-second TTL) ---
        // Key covers every parameter that changes the result. Ct is excluded (not part of result).
        var cacheKey = BuildCacheKey(query, topK, minScore, pathScope, strategy, rerank);
        // An expired entry is treated as a miss here. It is removed only by the eviction pass
        // after a later successful search.
        if (_searchCache.TryGetValue(cacheKey, out var cached) && cached.Expires > DateTimeOffset.UtcNow)
        {
            LogSearchCacheHit(_logger, query);
            return cached.Result;
        }

        if (!string.IsNullOrEmpty(strategy) && !_strategyRequestLogged)
        {
            LogStrategyRequested(_logger, strategy);
            _strategyRequestLogged = true;
        }

        var searchQuery = query;

        // Rewrite + intent (FluxImprover) stays filer-owned: the Vault takes the final query.
        if (_queryPreprocessor is not null)
        {
            var preprocessStopwatch = Stopwatch.StartNew();
            try
            {
                var result = await _queryPreprocessor.PreprocessAsync(query, cancellationToken: ct);
                // The expanded query feeds only the vault search and the shadow query. Exact-term
                // marking, reranking, the cache key and the returned Query all use the caller's
                // original text.
                searchQuery = result.ExpandedQuery;
                var intent = result.Intent.ToString();
                preprocessStopwatch.Stop();
                LogPreprocessElapsed(_logger, preprocessStopwatch.ElapsedMilliseconds);
                LogQueryPreprocessed(_logger, query, searchQuery, intent);
            }
            catch (Exception ex)
            {
                // Any preprocessing failure, cancellation included, is swallowed and the search
                // proceeds with the original query.
                preprocessStopwatch.Stop();
                LogPreprocessElapsed(_logger, preprocessStopwatch.ElapsedMilliseconds);
                LogQueryPreprocessingFailed(_logger, query, ex);
                // Continue with original query
            }
        }

        // Request extra candidates when reranking so filer can select top-k after rerank
        var effectiveTopK = _reranker is not null ? topK * 2 : topK;
        LogSearching(_logger, searchQuery, effectiveTopK);

        var vaultStopwatch = Stopwatch.StartNew();
        try
        {
            // String sentinel mapped at the filer boundary: unrecognized/empty → Hybrid.
            var strategyKind = strategy?.Trim().ToLowerInvariant() switch
            {
                "keyword" => VaultSearchStrategy.Keyword,
                "vector" or "adaptive" => VaultSearchStrategy.Vector,
                _ => VaultSearchStrategy.Hybrid
            };

            // TopK is the doubled figure whenever a reranker is configured (e.g. 10 becomes 20),
            // even if this call does not rerank. The truncation branch below trims it back.
            var options = new VaultSearchOptions
            {
                TopK = effectiveTopK,
                MinScore = minScore,
                PathScope = pathScope ?? Array.Empty<string>(),
                IncludeContent = true,
                IncludeMetadata = true,
                SearchStrategy = strategyKind,
                Fusion = _options.Fusion
            };

            // Bounded overall: a retrieval that hangs must NOT hang this request. A timeout
            // surfaces as an explicit failed result (never a silent 0-result success).
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // At least 1 s even when the setting is zero or negative. The same linked token also
            // bounds the shadow query further down.
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(Math.Max(1, _options.SearchTimeoutSeconds)));

            VaultSearchResult result;
            try
            {
                result = await _vault.SearchAsync(searchQuery, options, timeoutCts.Token);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // This filter comes first because a caller cancel also cancels the linked token.
                // Only a cancel not caused by the caller is treated as the budget timeout below.
                throw; // caller cancelled — propagate as before
            }
            catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested)
            {
                vaultStopwatch.Stop();
                LogSearchTimeout(_logger, query, "vault-search", vaultStopwatch.ElapsedMilliseconds,
                    _options.SearchTimeoutSeconds);
                return new FilerSearchResult
                {
                    Success = false,
                    Query = query,
                    Error = $"Search timed out at stage 'vault-search' after {vaultStopwatch.ElapsedMilliseconds} ms " +
                            $"(SearchTimeoutSeconds={_options.SearchTimeoutSeconds}). FluxIndex IVault did not respond " +
                            "within budget — likely cold-init or deadlock."
                };
            }
            catch (TimeoutException)
            {
                // A TimeoutException from the vault is reported the same way as the budget cancel:
                // a failed result, never an empty success.
                vaultStopwatch.Stop();
                LogSearchTimeout(_logger, query, "vault-search", vaultStopwatch.ElapsedMilliseconds,
                    _options.SearchTimeoutSeconds);
                return new FilerSearchResult
                {
                    Success = false,
                    Query = query,
                    Error = $"Search timed out at stage 'vault-search' after {vaultStopwatch.ElapsedMilliseconds} ms " +
                            $"(SearchTimeoutSeconds={_options.SearchTimeoutSeconds})."
                };
            }
            catch (Exception ex)
            {
                LogVaultSearchFailed(_logger, query, ex);
                return new FilerSearchResult
                {
                    Success = false,
                    Query = query,
                    Error = ex.Message
                };
            }
            vaultStopwatch.Stop();
            LogVaultSearchElapsed(_logger, vaultStopwatch.ElapsedMilliseconds);

            // Every returned item is refined before the denylist filter runs. After filtering,
            // fewer than topK items may remain.
            var items = result.Items
                .Select((item, index) =>
                {
                    return MapToResultItem(item);
                })
                // Denied files are hidden from search results.
                .Where(item => !DalraDex.Security.PathDenylist.IsDenied(item.SourcePath))
                .ToList();

            // An explicit rerank argument overrides RerankByDefault in both directions.
            var rerank_enabled = rerank ?? _options.RerankByDefault;
            var reranked = false;
            if (_reranker is not null && rerank_enabled && items.Count > 0)
            {
                // Exact-term boost: keep chunks that literally contain a query term.
                // Can't rely on the reranker — a short exact hit ("T15-2-1068" alone in
                // a table cell) scores below longer semantic neighbors and falls off the
                // topK cut. Skipped for explicit keyword searches (the verbatim match IS
                // the intent).
                var usedFloor = false;
                if (_exactTerms is not null && !RerankFloor.IsExplicitKeywordRequest(strategy))
                {
                    items = await _exactTerms.MarkAsync(query, items, ct);
                    // The floor path is used only when marking actually flagged at least one item.
                    usedFloor = items.Any(i => i.ExactTerm is not null);
                }
                List<FilerSearchResultItem> reranked_items;
                if (usedFloor)
                {
                    // Eligibility caps once, AFTER re-rank — see `KeepMarkedWithinTopK`'s XML doc
                    // for the resulting dynamic cap.
                    reranked_items = KeepMarkedWithinTopK(
                        await RerankItemsAsync(query, items, items.Count, ct), topK);
                }
                else
                {
                    // Without marked items, the reranker itself cuts to topK through TopN.
                    reranked_items = await RerankItemsAsync(query, items, topK, ct);
                }
                items = reranked_items;
                reranked = true;
            }
            else if (!reranked && items.Count > topK)
            {
                // A configured reranker doubles the requested candidates, so truncate whenever
                // no rerank ran — otherwise the extra candidates silently overfill the caller's cap.
                items = items.Take(topK).ToList();
            }

            LogSearchCompleted(_logger, query, items.Count);

            // Above-scope shadow query (filer-specific — FluxFeed IVault doesn't see it)
            AboveScopeCandidate? aboveScope = null;
            // Runs only for scoped searches with the option enabled. It reuses the preprocessed
            // query and the scoped options.
            if (pathScope is { Length: > 0 } && _options.AboveScopeShadowQuery)
            {
                aboveScope = await FindAboveScopeCandidateAsync(
                    searchQuery, pathScope, result.Items.Count > 0 ? result.Items[0].Score : null,
                    options, timeoutCts.Token);
            }

            // Reports the strategy the vault actually executed, which may differ from the one
            // requested. Any value other than Hybrid or Keyword is reported as "vector".
            var actualStrategy = result.ExecutedStrategy switch
            {
                VaultSearchStrategy.Hybrid => "hybrid",
                VaultSearchStrategy.Keyword => "keyword",
                _ => "vector"
            };

            var searchResult = new FilerSearchResult
            {
                Success = true,
                Query = query,
                ResultCount = items.Count,
                Items = items,
                Duration = result.Duration,
                ActualStrategy = actualStrategy,
                Reranked = reranked,
                AboveScope = aboveScope
            };
            // Only successful results reach the cache. Failures and timeouts are retried on the
            // next call.
            var expires = DateTimeOffset.UtcNow + CacheTtl;
            // Each store also scans every key to purge expired entries, so the cost of a store
            // grows with the cache size.
            _searchCache[cacheKey] = (expires, searchResult);
            // Opportunistic eviction: purge any expired entries to bound memory growth
            foreach (var staleKey in _searchCache.Keys.ToList())
                if (_searchCache.TryGetValue(staleKey, out var val) && val.Expires <= DateTimeOffset.UtcNow)
                    _searchCache.TryRemove(staleKey, out _);
            return searchResult;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's cancel propagates. Failures from marking, reranking or the shadow
            // query become a failed result here.
            throw;
        }
        catch (Exception ex)
        {
            LogSearchFailed(_logger, query, ex);
            return new FilerSearchResult
            {
                Success = false,
                Query = query,
                Error = ex.Message
            };
        }
    }

    /// <summary>
    /// Dynamically caps a boosted exact-term result set: keeps EVERY boosted item — potentially
    /// exceeding <paramref name="topK"/> (intentional over-count tolerance) — plus as many
    /// unboosted items, in reranked order, as fit in the remaining <c>topK - boostedCount</c>
    /// budget. Lists that already fit within <paramref name="topK"/> are returned unchanged.
    /// </summary>
    internal static List<FilerSearchResultItem> KeepMarkedWithinTopK(List<FilerSearchResultItem> reranked, int topK)
    {
        // With no more items than topK, nothing is dropped, boosted or not.
        if (reranked.Count <= topK) return reranked;

        var boosted = reranked.Count(i => i.ExactTerm is not null);
        // Not a fixed maximum: boosted items are never dropped here, so the result may exceed topK.
        var allowance = Math.Max(0, topK - boosted);
        var keptUnboosted = 0;
        var capped = new List<FilerSearchResultItem>(Math.Max(topK, boosted));
        foreach (var item in reranked)
        {
            if (item.ExactTerm is not null)
            {
                capped.Add(item);
                continue;
            }
            if (keptUnboosted < allowance)
            {
                capped.Add(item);
                keptUnboosted++;
            }
        }
        return capped;
    }

    private async Task<List<FilerSearchResultItem>> RerankItemsAsync(
        string query, List<FilerSearchResultItem> items, int topK, CancellationToken ct)
    {
        // The ID "SourcePath:ChunkIndex" is what links reranker output back to the original items.
        // Each pair must be unique, since ToDictionary below throws on a duplicate key.
        LogReranking(_logger, items.Count, topK);

        // Convert to RetrievalCandidates - composite ID of source path and chunk index.
        var candidates = items.Select((item, index) => new RetrievalCandidate
        {
            Id = $"{item.SourcePath}:{item.ChunkIndex}",
            Content = item.Content,
            InitialScore = item.Score,
            InitialRank = index + 1
        });

        var rerankStopwatch = Stopwatch.StartNew();
        var rerankOptions = new RerankOptions { TopN = topK };
        // Only reached from the branch that has already checked _reranker for null.
        var rerankResults = await _reranker!.RerankAsync(query, candidates, rerankOptions, ct);
        rerankStopwatch.Stop();
        LogRerankElapsed(_logger, rerankStopwatch.ElapsedMilliseconds);

        // Build lookup dictionary for original items
        var itemLookup = items.ToDictionary(
            item => $"{item.SourcePath}:{item.ChunkIndex}",
            item => item);

        // Map back to FilerSearchResultItem using dictionary lookup
        var rerankedItems = new List<FilerSearchResultItem>();
        // Order follows the reranker's output. IDs not found in the lookup are skipped. Score is
        // replaced by the rerank score, so scores are no longer vault scores.
        foreach (var result in rerankResults)
        {
            if (itemLookup.TryGetValue(((RetrievalCandidate)result).Id, out var item))
            {
                rerankedItems.Add(item with { Score = result.RerankScore });
            }
        }

        LogRerankCompleted(_logger, items.Count, rerankedItems.Count);

        return rerankedItems;
    }

    private FilerSearchResultItem MapToResultItem(VaultSearchResultItem item)
    {
        var metadata = item.Metadata;
        var headingPath = ExtractHeadingPath(metadata);

        // Rows store raw chunk text; when a refiner and its options are configured, the
        // display content is refined here at the postprocessing boundary.
        var content = item.Content ?? string.Empty;
        // A null Content becomes empty, and empty content skips refinement. Both the refiner and
        // its options must be set.
        if (_textRefiner is not null && _textRefineOptions is not null && content.Length > 0)
        {
            content = _textRefiner.Refine(content, _textRefineOptions);
        }

        return new FilerSearchResultItem
        {
            SourcePath = item.SourcePath,
            FileName = item.FileName,
            Content = content,
            Score = item.Score,
            ChunkIndex = item.ChunkIndex,
            HeadingPath = headingPath,
            SectionTitle = headingPath.Count > 0 ? headingPath[^1] : null,
            StartPage = GetInt(metadata, "ff_start_page"),
            EndPage = GetInt(metadata, "ff_end_page"),
            ContentType = GetString(metadata, "chunk_kind")
        };
    }

    private static List<string> ExtractHeadingPath(Dictionary<string, object>? metadata)
    {
        // "A > B > C" gives ["A", "B", "C"], with blank segments dropped. The last segment becomes
        // SectionTitle.
        var headingPathStr = GetString(metadata, "heading_path");
        if (headingPathStr is null) return [];

        return headingPathStr
            .Split(" > ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
    }

    private static string? GetString(Dictionary<string, object>? metadata, string key)
    {
        if (metadata is null || !metadata.TryGetValue(key, out var value)) return null;
        // Non-string values fall back to ToString, so numbers come back as text.
        return value as string ?? value.ToString();
    }

    private static int? GetInt(Dictionary<string, object>? metadata, string key)
    {
        if (metadata is null || !metadata.TryGetValue(key, out var value)) return null;
        // A double is truncated toward zero (3.9 gives 3). Unparseable strings and other types
        // give null.
        return value switch
        {
            int i => i,
            long l => (int)l,
            double d => (int)d,
            string s when int.TryParse(s, out var result) => result,
            _ => null
        };
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Searching: '{Query}' (topK={TopK})")]
    private static partial void LogSearching(ILogger logger, string query, int topK);

    [LoggerMessage(Level = LogLevel.Information, Message = "Search completed: '{Query}' ({Count} results)")]
    private static partial void LogSearchCompleted(ILogger logger, string query, int count);

    [LoggerMessage(Level = LogLevel.Error, Message = "Search failed: '{Query}'")]
    private static partial void LogSearchFailed(ILogger logger, string query, Exception exception);

    [LoggerMessage(Level = LogLevel.Information, Message = "Reranking {CandidateCount} candidates → topK={TopK}")]
    private static partial void LogReranking(ILogger logger, int candidateCount, int topK);

    [LoggerMessage(Level = LogLevel.Information, Message = "Reranking complete: {Input} → {Output} results")]
    private static partial void LogRerankCompleted(ILogger logger, int input, int output);

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Query preprocessed: '{Original}' → '{Expanded}' (intent: {Intent})")]
    private static partial void LogQueryPreprocessed(ILogger logger, string original, string expanded, string intent);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Query preprocessing failed for '{Query}', using original")]
    private static partial void LogQueryPreprocessingFailed(ILogger logger, string query, Exception exception);

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Search strategy requested: '{Strategy}' (hybrid uses store-native vec+FTS fusion when the vector store supports it; else degrades to vector)")]
    private static partial void LogStrategyRequested(ILogger logger, string strategy);

    [LoggerMessage(Level = LogLevel.Warning,
        Message =
            "Above-scope shadow query failed for '{Query}' — the scoped result stands without a hint")]
    private static partial void LogAboveScopeShadowFailed(ILogger logger, string query, Exception exception);

    [LoggerMessage(Level = LogLevel.Information, Message = "Vault search stage completed in {ElapsedMs} ms")]
    private static partial void LogVaultSearchElapsed(ILogger logger, long elapsedMs);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Vault search failed for '{Query}' — surfacing as failure (not silent 0 results)")]
    private static partial void LogVaultSearchFailed(ILogger logger, string query, Exception exception);

    [LoggerMessage(Level = LogLevel.Information, Message = "Preprocess stage completed in {ElapsedMs} ms")]
    private static partial void LogPreprocessElapsed(ILogger logger, long elapsedMs);

    [LoggerMessage(Level = LogLevel.Information, Message = "Rerank stage completed in {ElapsedMs} ms")]
    private static partial void LogRerankElapsed(ILogger logger, long elapsedMs);

    [LoggerMessage(Level = LogLevel.Error,
        Message = "Search timed out at stage '{Stage}' after {ElapsedMs} ms (budget={BudgetSeconds} s) for query '{Query}'")]
    private static partial void LogSearchTimeout(ILogger logger, string query, string stage, long elapsedMs,
        int budgetSeconds);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Search cache hit for '{Query}' — returning cached result")]
    private static partial void LogSearchCacheHit(ILogger logger, string query);

    /// <summary>Finds nearest neighbors of a document given its source path.</summary>
    public async Task<IReadOnlyList<FilerSimilarDocument>> FindSimilarDocumentsAsync(
        string sourcePath,
        int maxResults,
        float minScore,
        string[]? pathScopes,
        CancellationToken ct = default)
    {
        // TopK is applied by the vault before the denylist filter below, so fewer than maxResults
        // may be returned.
        var options = new FluxFeed.Interfaces.VaultSimilarityOptions
        {
            PathScope = pathScopes ?? Array.Empty<string>(),
            TopK = maxResults,
            MinScore = minScore
        };

        var results = await _vault.FindSimilarEntriesAsync(sourcePath, options, ct);
        // The file name is derived from the stored path rather than taken from the entry.
        return results
            .Where(s => !DalraDex.Security.PathDenylist.IsDenied(s.Entry.SourcePath))
            .Select(s => new FilerSimilarDocument(
                s.Entry.SourcePath,
                System.IO.Path.GetFileName(s.Entry.SourcePath),
                s.Score))
            .ToList();
    }
}
