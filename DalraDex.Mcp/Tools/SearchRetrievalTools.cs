using System.ComponentModel;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using DalraDex.Mcp.Sessions;
using DalraDex.Rag.Scopes;
using DalraDex.Rag.Services;
using ModelContextProtocol.Server;

namespace DalraDex.Mcp.Tools;

/// <summary>
/// Search and retrieval MCP tools for semantic search over the memorized knowledge base.
/// Also exposes document outline retrieval for hierarchical structure inspection.
/// </summary>
[McpServerToolType]
public sealed class SearchRetrievalTools
{
    /// <summary>Maximum search results attached to a claudiac.references event — matches the app cap.</summary>
    private const int MaxReferenceSources = 5;

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IHttpContextAccessor? _httpContextAccessor;

    /// <summary>
    /// The accessor is optional; without it, or outside an HTTP request, the session scope provider
    /// comes only from the per-call DI scope.
    /// </summary>
    public SearchRetrievalTools(IServiceScopeFactory scopeFactory, IHttpContextAccessor? httpContextAccessor = null)
    {
        _scopeFactory = scopeFactory;
        _httpContextAccessor = httpContextAccessor;
    }

    [McpServerTool(Name = "search_knowledge")]
    [Description("Search previously memorized documents in the knowledge base using semantic vector similarity. Use this tool when the user asks about memorized content, stored knowledge, or wants to find information across indexed files. Returns ranked results with content excerpts and relevance scores.")]
    public async Task<SearchKnowledgeResult> SearchKnowledge(
        [Description("The natural language search query. REQUIRED — always provide a specific search phrase (e.g., query=\"Kotlin vs Python comparison\").")]
        string? query = null,
        [Description("Maximum results to return (default: 10)")]
        int maxResults = 10,
        [Description("Minimum similarity score 0-1 (default: 0.0). Applies to the 'vector' and 'keyword' strategies; under the default 'hybrid' strategy it filters the vector leg by similarity before fusion, and the scores hybrid returns are rank-fusion values that are not on this scale.")]
        float minScore = 0.0f,
        [Description("Optional path scope to limit search (e.g., 'C:/docs/')")]
        string? pathScope = null,
        [Description("Search strategy: 'hybrid' (default — vector + keyword fusion), 'vector', or 'keyword'. Omit it to get the default. Use 'keyword' for an identifier, a code, a receipt or invoice number, a product SKU — anything whose only relevance is the exact match: a keyword result is never emptied by the relevance check (a reranker may still order it). When the result carries 'aboveScope', a memorized file OUTSIDE the search scope answered better than anything inside it — tell the user, and widen the scope (search from the parent folder, or pass that file's folder as pathScope) if they want it included.")]
        string? strategy = null,
        [Description("Comma-separated file extensions to filter, e.g. '.pdf,.md'")]
        string? fileTypes = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            // Some hosted chat providers fail schema generation when the tool makes search_knowledge's
            // query argument fully optional. Keep the provider schema deliverable and translate empty
            // calls into an in-band tool answer instead of a provider-side format error.
            query = "document";
        }

        // Each call gets its own DI scope, so the scoped search and vault services are resolved
        // per call and disposed when the call returns.
        using var scope = _scopeFactory.CreateScope();
        var searchService = scope.ServiceProvider.GetRequiredService<FilerSearchService>();
        // The request's own services are tried first, so a per-request registration is read from
        // the request that made the call. When neither place has a provider, there is no explorer
        // scope and no reference event.
        var scopeProvider = (_httpContextAccessor as IHttpContextAccessor)?.HttpContext?.RequestServices.GetService(typeof(ISessionScopeProvider)) as ISessionScopeProvider
                          ?? scope.ServiceProvider.GetService(typeof(ISessionScopeProvider)) as ISessionScopeProvider;

        // Auto-inject explorer path scope when none explicitly provided
        if (string.IsNullOrWhiteSpace(pathScope))
        {
            // An explicit pathScope always wins; the explorer path only fills a blank or
            // whitespace value.
            pathScope = scopeProvider?.ExplorerPath;
        }

        // Null means no path constraint at all. A whitespace-only scope is treated the same as
        // none.
        var effectiveScopes = string.IsNullOrWhiteSpace(pathScope) ? null : new[] { pathScope };

        // Offer the reranker's second scoring pass only when constructing it would not start a model
        // download behind the caller's back; when nothing is on disk the plain vector ranking stands.
        var rerankerReady = scope.ServiceProvider.GetService<IRerankerAvailability>()?.ReadyWithoutDownload ?? false;
        // Passing null rather than false when the reranker is not ready leaves the rerank decision
        // to the search service instead of forcing it off.
        var searchResult = await searchService.SearchAsync(
            query,
            maxResults,
            minScore,
            effectiveScopes,
            strategy,
            rerank: rerankerReady ? true : null,
            ct: cancellationToken);

        var ragOptions = scope.ServiceProvider.GetService<Microsoft.Extensions.Options.IOptions<DalraDex.Rag.Options.FilerRagOptions>>()?.Value;
        // With no options registered the floor is 0. The strategy goes along so the floor can
        // leave keyword results unemptied, as the tool description promises.
        var verdict = RerankFloor.Apply(searchResult, ragOptions?.Chat.MinRerankScore ?? 0f, strategy);
        // The floor runs before the file-type filter, so its NothingRelevant verdict covers hits
        // that the filter may still drop.
        IEnumerable<DalraDex.Rag.Services.FilerSearchResultItem> items = verdict.Kept;

        // Apply file type filter
        if (!string.IsNullOrWhiteSpace(fileTypes))
        {
            var extensions = DalraDex.IO.FilePatternList.Extensions(fileTypes);
            // A null extension list leaves the results unfiltered.
            if (extensions is not null)
            {
                items = items.Where(item =>
                {
                    // Whenever a filter is in effect, a hit whose path has no extension is always
                    // dropped.
                    var ext = Path.GetExtension(item.SourcePath);
                    return !string.IsNullOrEmpty(ext) && extensions.Contains(ext);
                });
            }
        }

        // Materialized once, so the published event and the returned result see the same list. A
        // heading path of ["Intro", "Setup"] becomes "Intro > Setup"; an empty path becomes null.
        var resultItems = items.Select(item => new SearchResultItem
        {
            SourcePath = item.SourcePath,
            FileName = item.FileName,
            Content = item.Content,
            Score = item.Score,
            ChunkIndex = item.ChunkIndex,
            ContentType = item.ContentType,
            SectionTitle = item.SectionTitle,
            HeadingPath = item.HeadingPath.Count > 0 ? string.Join(" > ", item.HeadingPath) : null,
            StartPage = item.StartPage,
            EndPage = item.EndPage,
            ExactTerm = item.ExactTerm
        }).ToList();

        // Resolve hits to the searched files and hand them to the client. An empty
        // hit list still publishes — claudiac.references is the one event with no "no references"
        // encoding, and the loading skeleton must be able to settle.
        await PublishReferenceEventAsync(
            scopeProvider, searchResult.Success, resultItems, searchResult.Error,
            verdict.NothingRelevant && resultItems.Count == 0, cancellationToken);

        // ResultCount is counted after the file-type filter, so it can be below both maxResults
        // and the service's own hit count.
        return new SearchKnowledgeResult
        {
            Success = searchResult.Success,
            Query = searchResult.Query,
            ResultCount = resultItems.Count,
            Results = resultItems,
            Error = searchResult.Error,
            ActualStrategy = searchResult.ActualStrategy,
            Reranked = searchResult.Reranked,
            RelevanceFloorApplied = verdict.Applied,
            // The floor's verdict dissolves with its own rewrite: the hits that remain must back NothingRelevant.
            NothingRelevant = verdict.NothingRelevant && resultItems.Count == 0,
            AboveScope = searchResult.AboveScope is { } above ? ToHint(above, resultItems.Count, pathScope) : null
        };
    }

    /// <summary>
    /// Shapes the search service's above-scope candidate for the agent — In-folder/Out-of-folder is this
    /// layer's naming — with a note that says where the better match sits and what widening would do.
    /// </summary>
    internal static AboveScopeHint ToHint(AboveScopeCandidate above, int inScopeCount, string? scope)
    {
        // Without a folder on the candidate, the note falls back to a generic phrase rather than
        // printing empty quotes.
        var where = string.IsNullOrEmpty(above.Folder) ? "outside the current scope" : $"in '{above.Folder}'";
        // Zero in-scope hits gets its own wording, since "above every hit in scope" would be
        // meaningless with no hits.
        var note = inScopeCount == 0
            ? $"Nothing in the current scope matched, but '{above.FileName}' {where} does (score {above.Score:0.00}). " +
              "Widen the scope — search from the parent folder, or pass that folder as pathScope — to include it."
            : $"A stronger match sits outside the current scope: '{above.FileName}' {where} (score {above.Score:0.00}, above every hit in scope). " +
              "Widen the scope — search from the parent folder, or pass that folder as pathScope — to include it.";

        return new AboveScopeHint
        {
            SourcePath = above.SourcePath,
            FileName = above.FileName,
            Score = above.Score,
            Folder = above.Folder,
            Note = note
        };
    }

    /// <summary>
    /// The claudiac.references status for a search call — one of <see cref="ReferenceEvent.Statuses"/>.
    /// `nothingRelevant` is the reranker floor's "these hits should not back a claim" verdict.
    /// Only meaningful on a successful call without hits — a call that returns hits reports "ok".
    /// </summary>
    internal static string ReferenceStatus(bool success, int returnedCount, string? error, bool nothingRelevant)
    {
        // Any returned hit yields "ok", even when the floor also said nothing relevant. The
        // verdict only turns an empty success into its own status.
        if (success)
            return returnedCount > 0
                ? "ok"
                : (nothingRelevant ? RetrievalStatusWire.For(RetrievalStatus.NothingRelevant) : "empty");

        // Distinguish a timeout from a generic error (FilerSearchService's result carries no status,
        // and the "search timed out after {N}ms" text is stable in the service). Everything else —
        // empty/whitespace query too — is a generic error.
        return error?.Contains("timed out", StringComparison.OrdinalIgnoreCase) == true ? "timeout" : "error";
    }

    /// <summary>
    /// Resolves the top hits to claudiac.references sources, score-descending.
    /// No-op without a session provider or session id.
    /// </summary>
    private static async Task PublishReferenceEventAsync(
        ISessionScopeProvider? scopeProvider,
        bool success,
        List<SearchResultItem> items,
        string? error,
        bool nothingRelevant,
        CancellationToken ct)
    {
        // Without a provider or a session id there is nothing to publish to, and the search result
        // itself is unaffected.
        if (scopeProvider is null)
            return;

        var sessionId = scopeProvider.SessionId;
        if (string.IsNullOrWhiteSpace(sessionId))
            return;

        var status = ReferenceStatus(success, items.Count, error, nothingRelevant);
        // Resolve each hit against the scope the search ran under. `SessionId` remains a historical
        // prefix for unique messages, but it is not identity for scope-relative resolution.
        var pathScopes = await scopeProvider.GetPathScopesAsync(ct);
        // Only the first scope is reported on the event, but every scope is used to classify each
        // hit.
        var pathScope = pathScopes is { Length: > 0 } ? pathScopes[0] : null;

        // At most 5 sources, highest score first. The idx in the Id is the position after sorting,
        // so the top hit from chunk 12 in session "s1" gets "s1:search:0:12". The title falls back
        // from FileName to the path's file name, then to the full path.
        var sources = items
            .OrderByDescending(i => i.Score)
            .Take(MaxReferenceSources)
            .Select((item, idx) => new ReferenceSource(
                Id: $"{sessionId}:search:{idx}:{item.ChunkIndex}",
                Title: item.FileName ?? Path.GetFileName(item.SourcePath) ?? item.SourcePath,
                Path: item.SourcePath,
                ScorePct: item.Score,
                Snippet: Snip(item.Content, 240),
                Scope: ScopeResolver.ClassifyChunkScope(item.SourcePath, pathScopes)))
            .ToList();

        scopeProvider.TryPublishEvent(new ReferenceEvent(sources, pathScope, status));
    }

    /// <summary>Flattens line endings and truncates to at most <paramref name="max"/> characters.</summary>
    private static string? Snip(string? content, int max)
    {
        // Null or empty content yields no snippet instead of an empty string.
        if (string.IsNullOrEmpty(content))
            return null;

        // With max 240, a 300-character text becomes its first 240 characters plus "…", i.e. 241
        // characters.
        var flat = content.ReplaceLineEndings(" ").Trim();
        return flat.Length <= max ? flat : flat[..max] + "…";
    }

    [McpServerTool(Name = "get_document_outline")]
    [Description("Get the outline of a memorized document — its sections in order, from the headings the knowledge base stored with each passage (with the first page of each section for a document with pages). A document without headings has one untitled section. Useful for understanding a document's structure before a targeted search.")]
    public async Task<DocumentOutlineResult> GetDocumentOutline(
        [Description("Absolute path to the memorized file")] string filePath,
        CancellationToken cancellationToken = default)
    {
        // The path check runs before any scope or service is created.
        if (ToolPathRefusal.For(filePath) is { } refusal)
            return new DocumentOutlineResult { Success = false, Error = refusal };

        using var scope = _scopeFactory.CreateScope();
        var vaultService = scope.ServiceProvider.GetRequiredService<FilerVaultService>();
        var searchService = scope.ServiceProvider.GetRequiredService<FilerSearchService>();

        var entry = await vaultService.GetFileInfoAsync(filePath, cancellationToken);
        if (entry is null)
        {
            return new DocumentOutlineResult
            {
                Success = false,
                Error = $"File not found in knowledge base: {filePath}"
            };
        }

        // This asks for every recorded chunk plus 20, and never fewer than 50. For example, 10
        // chunks gives 50 and 100 chunks gives 120.
        var expectedChunks = Math.Max(entry.ChunkCount + 20, 50);
        // The file name only serves as query text. The path scope restricts hits to this file,
        // minScore 0 drops none by similarity, and OutlineSections reorders by chunk index, so
        // search ranking does not shape the outline.
        var fileName = Path.GetFileName(entry.SourcePath);

        // Scoped search to the single file — the service issues one IN-filtered vector query, which is
        // exact and bounded, where a string filter would be a prefix match (a.pdf also matching a.pdfx).
        var result = await searchService.SearchAsync(
            query: fileName,
            topK: expectedChunks,
            minScore: 0f,
            pathScope: new[] { entry.SourcePath },
            ct: cancellationToken);

        if (!result.Success)
        {
            return new DocumentOutlineResult
            {
                Success = false,
                FilePath = entry.SourcePath,
                FileName = fileName,
                Error = result.Error ?? "Failed to retrieve document chunks"
            };
        }

        return new DocumentOutlineResult
        {
            Success = true,
            FilePath = entry.SourcePath,
            FileName = fileName,
            ChunkCount = entry.ChunkCount,
            Sections = OutlineSections(result.Items)
        };
    }

    [McpServerTool(Name = "find_similar_documents")]
    [Description("Find the memorized documents most like one memorized document — \"documents like this one\" — closest first, the document itself left out. Closeness comes from the knowledge base's stored passages, so no search phrase is needed. Without pathScope it looks in the current folder (the whole knowledge base when there is none); pass a folder to look there instead. Each result has a similarity score from 0 to 1.")]
    public async Task<SimilarDocumentsResult> FindSimilarDocuments(
        [Description("Absolute path to the memorized file")] string filePath,
        [Description("Maximum documents to return (default: 5)")] int maxResults = 5,
        [Description("Minimum similarity 0-1 a document needs to be listed (default: 0.0)")] float minScore = 0f,
        [Description("Optional folder the similar documents must be in (e.g., 'C:/docs/')")] string? pathScope = null,
        CancellationToken cancellationToken = default)
    {
        if (ToolPathRefusal.For(filePath) is { } refusal)
        {
            return new SimilarDocumentsResult { Success = false, Error = refusal };
        }

        using var scope = _scopeFactory.CreateScope();
        var vaultService = scope.ServiceProvider.GetRequiredService<FilerVaultService>();
        var searchService = scope.ServiceProvider.GetRequiredService<FilerSearchService>();

        var entry = await vaultService.GetFileInfoAsync(filePath, cancellationToken);
        if (entry is null)
        {
            return new SimilarDocumentsResult
            {
                Success = false,
                Error = $"File not found in knowledge base: {filePath}"
            };
        }

        // The current explorer folder, when none is named — a chat turn finds documents like the one
        // its user is looking at, while having opened a document says nothing about which folder they
        // are in (so only the scope provider, not the open document, may supply it). No folder in
        // scope means no constraint: every document in the knowledge base.
        if (string.IsNullOrWhiteSpace(pathScope))
        {
            // Resolved the same way as in search_knowledge: request services first, then the
            // per-call scope.
            var scopeProvider = (_httpContextAccessor as IHttpContextAccessor)?.HttpContext?.RequestServices.GetService(typeof(ISessionScopeProvider)) as ISessionScopeProvider
                              ?? scope.ServiceProvider.GetService(typeof(ISessionScopeProvider)) as ISessionScopeProvider;
            pathScope = scopeProvider?.ExplorerPath;
        }

        var effectiveScopes = string.IsNullOrWhiteSpace(pathScope) ? null : new[] { pathScope };

        try
        {
            // maxResults is clamped to 1..50, so 0 asks for 1 and 200 asks for 50. Exceptions
            // other than the two caught below propagate to the caller.
            var similar = await searchService.FindSimilarDocumentsAsync(
                entry.SourcePath,
                Math.Clamp(maxResults, 1, 50),
                minScore,
                effectiveScopes,
                cancellationToken);

            return new SimilarDocumentsResult
            {
                Success = true,
                FilePath = entry.SourcePath,
                Documents = similar.Select(d => new SimilarDocument
                {
                    FilePath = d.SourcePath,
                    FileName = d.FileName,
                    Score = d.Score
                }).ToList()
            };
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // A file memorized without vectors (vectors missing, or index quantization off), or a bad
            // argument — soft per the contract, so the agent can say so rather than error the tool.
            return new SimilarDocumentsResult
            {
                Success = false,
                FilePath = entry.SourcePath,
                Error = $"Similar documents are not available for this file: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// The document's sections in chunk order, one per distinct heading path, taken from the headings
    /// the extraction pipeline captured at chunk time. Chunks are stored heading-per-chunk, so a
    /// section's first chunk is its first occurrence.
    /// </summary>
    internal static List<DocumentSection> OutlineSections(IEnumerable<FilerSearchResultItem> chunks)
    {
        var sections = new List<DocumentSection>();
        string? currentKey = null;
        DocumentSection? current = null;

        // Ordering by chunk index makes sections contiguous runs. A heading path that comes back
        // after a different one starts a new section, so paths A, A, B, A give sections A(2),
        // B(1), A(1).
        foreach (var chunk in chunks.OrderBy(c => c.ChunkIndex))
        {
            // A chunk with no headings has key "", so a headingless document forms one section
            // with HeadingPath null and HierarchyLevel 0.
            var key = string.Join(" > ", chunk.HeadingPath);
            // The first chunk always opens a section; no chunks gives an empty list.
            if (current is null || key != currentKey)
            {
                // Title and start page come from the section's first chunk only.
                current = new DocumentSection
                {
                    SectionTitle = chunk.SectionTitle,
                    HierarchyLevel = chunk.HeadingPath.Count,
                    HeadingPath = key.Length > 0 ? key : null,
                    StartChunkIndex = chunk.ChunkIndex,
                    ChunkCount = 1,
                    StartPage = chunk.StartPage
                };
                sections.Add(current);
                currentKey = key;
            }
            else
            {
                current.ChunkCount++;
            }
        }

        return sections;
    }

    [McpServerTool(Name = "read_document")]
    [Description("Read the extracted text of a binary document (Office .docx/.xlsx/.pptx, PDF). Returns the document's extracted markdown — use this to summarize or analyze a document the user selected. If the file is not indexed yet it is memorized on demand first (may take a few seconds). Each call returns at most a fixed number of characters; a long document ends with a notice naming the next offset — call again with that offset to read the rest, and never describe a part you have not read. Returns 'Error: ...' if the file cannot be extracted. For plain-text files (.md/.txt/.cs) use ReadFile instead.")]
    public async Task<string> ReadDocument(
        [Description("Absolute path to the document file")] string filePath,
        [Description("Character offset to start from (default 0). Use the offset named in a previous call's truncation notice to continue.")] int offset = 0,
        [Description("Characters to return (default: the per-call maximum). Values above the maximum are clamped.")] int? length = null,
        CancellationToken cancellationToken = default)
    {
        if (ToolPathRefusal.For(filePath) is { } refusal)
        {
            return $"Error: {refusal}";
        }

        using var scope = _scopeFactory.CreateScope();
        var vaultService = scope.ServiceProvider.GetRequiredService<FilerVaultService>();
        // Offset and length are passed through unchanged; any clamping and the continuation notice
        // belong to the vault service.
        return await vaultService.ReadDocumentTextAsync(filePath, offset, length, cancellationToken);
    }

    [McpServerTool(Name = "list_document_sections")]
    [Description("List the sections of a binary document (Office .docx/.xlsx/.pptx, PDF) by the headings in its extracted text, with the character offset and length of each (a title longer than 80 characters is cut) — so you can read exactly one section with read_document_section (or read_document with that offset). Returns at most 40 sections per call with totalSections; when nextStartIndex is set, call again with startIndex = nextStartIndex for the rest. A document with no headings returns an empty list; that is not an error. Different from get_document_outline, which is built from the search index rather than the text.")]
    public async Task<DocumentSectionsResult> ListDocumentSections(
        [Description("Absolute path to the document file")] string filePath,
        [Description("Index of the first section to return (default 0); pass the previous call's nextStartIndex for the next page")] int startIndex = 0,
        CancellationToken cancellationToken = default)
    {
        if (ToolPathRefusal.For(filePath) is { } refusal)
        {
            // A refused path still returns the normal page shape, with no sections, 0 characters
            // and the error text.
            return DocumentSectionsResult.Page(
                filePath, Array.Empty<(int, int, string, int, int)>(), 0, $"Error: {refusal}", startIndex);
        }

        using var scope = _scopeFactory.CreateScope();
        var vaultService = scope.ServiceProvider.GetRequiredService<FilerVaultService>();
        var list = await vaultService.ListDocumentSectionsAsync(filePath, cancellationToken);
        // The full section list is handed to Page, which applies startIndex and the per-call
        // limit.
        return DocumentSectionsResult.Page(
            filePath,
            list.Sections.Select(x => (x.Index, x.Level, x.Title, x.Offset, x.Length)).ToList(),
            list.TotalChars, list.Error, startIndex);
    }

    [McpServerTool(Name = "read_document_section")]
    [Description("Read one section of a binary document by the index list_document_sections returned. Same output rules as read_document: at most a fixed number of characters per call, and a long section ends with a notice naming the next offset to continue from — never describe a part you have not read. Returns 'Error: ...' for an unknown section index.")]
    public async Task<string> ReadDocumentSection(
        [Description("Absolute path to the document file")] string filePath,
        [Description("Zero-based section index from list_document_sections")] int sectionIndex,
        CancellationToken cancellationToken = default)
    {
        if (ToolPathRefusal.For(filePath) is { } refusal)
        {
            return $"Error: {refusal}";
        }

        using var scope = _scopeFactory.CreateScope();
        var vaultService = scope.ServiceProvider.GetRequiredService<FilerVaultService>();
        return await vaultService.ReadDocumentSectionAsync(filePath, sectionIndex, cancellationToken);
    }
}
