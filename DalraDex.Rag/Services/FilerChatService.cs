using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using DalraDex.Rag.Options;
using FluxImprover.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DalraDex.Rag.Services;

/// <summary>
/// Service for RAG-style chat with file context.
/// </summary>
public sealed partial class FilerChatService
{
    private readonly FilerSearchService _searchService;
    private readonly ITextGenerationService? _completionService;
    private readonly FilerChatOptions _chatOptions;
    private readonly ILogger<FilerChatService> _logger;
    private readonly IRagTelemetrySink _telemetry;

    public FilerChatService(
        FilerSearchService searchService,
        IOptions<FilerRagOptions> ragOptions,
        ILogger<FilerChatService> logger,
        ITextGenerationService? completionService = null,
        IRagTelemetrySink? telemetry = null)
    {
        _searchService = searchService;
        // Chat options are read once, so later option changes are not seen by this instance.
        _chatOptions = ragOptions.Value.Chat;
        _logger = logger;
        _completionService = completionService;
        // The shared Null sink lets every telemetry call run unconditionally, and HasTelemetrySink
        // relies on its identity.
        _telemetry = telemetry ?? IRagTelemetrySink.Null;
    }

    /// <summary>
    /// Whether LLM completion is available (enabled in config AND model loaded).
    /// </summary>
    public bool IsLlmAvailable => _chatOptions.Enabled && _completionService is not null;

    /// <summary>
    /// Sends a RAG-augmented chat message and returns the LLM response.
    /// </summary>
    /// <param name="query">User's question</param>
    /// <param name="pathScopes">Optional path prefixes to scope context search</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>LLM response text</returns>
    public async Task<string> ChatAsync(
        string query,
        string[]? pathScopes = null,
        CancellationToken ct = default)
        => (await ChatWithSourcesAsync(query, pathScopes, ct: ct)).Content;

    /// <summary>
    /// Sends a RAG-augmented chat message and returns the answer with the retrieved source
    /// references, so the UI can show which files the answer drew on (and link them).
    /// </summary>
    /// <param name="query">User's question</param>
    /// <param name="pathScopes">Optional path prefixes to scope context search</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Answer plus the retrieved sources (empty when the LLM or context is unavailable)</returns>
    public async Task<ChatResult> ChatWithSourcesAsync(
        string query,
        string[]? pathScopes = null,
        string? agentContextPrompt = null,
        CancellationToken ct = default)
    {
        if (!IsLlmAvailable)
        {
            // Fallback: just return search results without LLM processing
            var fallbackResult = await FallbackSearchAsync(query, pathScopes, ct);
            // The fallback always reports Empty, even when the search succeeded, because no
            // retrieval feeding a model took place.
            return new ChatResult { Content = fallbackResult, Sources = [], RetrievalStatus = RetrievalStatus.Empty };
        }

        // Get relevant context from memory
        var (contextItems, retrievalStatus) = await GatherContextAsync(query, pathScopes, ct);

        // Build prompt with context
        var prompt = BuildUserPrompt(query, contextItems);

        LogChat(_logger, query.Length, contextItems.Count);

        var systemPrompt = ComposeSystemPrompt(_chatOptions.SystemPrompt, agentContextPrompt);
        // The null-forgiving operator holds because IsLlmAvailable was checked above.
        var answer = await _completionService!.CompleteAsync(
            prompt,
            BuildCompletionOptions(systemPrompt, prompt.Length, reasoningOff: false),
            ct);

        // The non-streaming path always gets one reasoning-off retry, because callers cannot ask
        // for reasoning off up front here.
        if (string.IsNullOrWhiteSpace(answer))
        {
            // Second chance: drop deliberate reasoning entirely before giving up on the turn.
            LogEmptyAnswer(_logger, query.Length, contextItems.Count, "retrying once with reasoning off");
            answer = await _completionService!.CompleteAsync(
                prompt,
                BuildCompletionOptions(systemPrompt, prompt.Length, reasoningOff: true),
                ct);
            if (string.IsNullOrWhiteSpace(answer))
            {
                // An empty answer is returned as it is, but Sources and the retrieval status are
                // still filled in.
                LogEmptyAnswer(_logger, query.Length, contextItems.Count, "the retry was empty too — returning it as it is");
            }
        }

        return new ChatResult
        {
            Content = answer,
            Sources = ToSources(contextItems, pathScopes),
            RetrievalStatus = retrievalStatus,
        };
    }

    internal static string ComposeSystemPrompt(string staticPrompt, string? agentContextPrompt)
    {
        // A blank agent context leaves the configured prompt unchanged, and a blank configured
        // prompt yields the agent context alone. Otherwise the two are joined by one blank line,
        // e.g. "Be brief." + "Agent: X" becomes "Be brief.\n\nAgent: X".
        if (string.IsNullOrWhiteSpace(agentContextPrompt))
            return staticPrompt;
        if (string.IsNullOrWhiteSpace(staticPrompt))
            return agentContextPrompt;
        return staticPrompt + "\n\n" + agentContextPrompt;
    }

    /// <summary>
    /// How much of a prior turn is quoted back into the retrieval query and the prompt. A prior
    /// answer is a paragraph or two; the gist of it is enough to aim a vector search, and the
    /// cap keeps a long thread from putting the whole history into every query.
    /// </summary>
    internal const int PriorTurnMaxChars = 400;

    /// <summary>
    /// Turns retrieved context items into the citation shape the chat surface shows, with a short
    /// snippet so a reader can confirm the source is the one they meant.
    /// </summary>
    private static List<ChatSource> ToSources(List<FilerSearchResultItem> items, string[]? pathScopes)
    {
        var sources = new List<ChatSource>(items.Count);
        foreach (var item in items)
        {
            // The cut at 240 chars happens before newline replacement and trimming, so a snippet
            // can end up shorter than 240.
            var snippet = item.Content.Length <= 240 ? item.Content : item.Content[..240];
            snippet = snippet.Replace('\n', ' ').Replace('\r', ' ').Trim();
            sources.Add(new ChatSource
            {
                SourcePath = item.SourcePath,
                FileName = item.FileName,
                Score = item.Score,
                Snippet = snippet,
                ChunkIndex = item.ChunkIndex,
                ScopePath = Scopes.ScopeResolver.ClassifyChunkScope(item.SourcePath, pathScopes),
            });
        }
        return sources;
    }

    /// <summary>
    /// Streams a RAG-augmented chat reply as text chunks, alongside the retrieved source
    /// references (which become known once retrieval completes, before the first token). Falls
    /// back to a single whole-message chunk when the LLM is unavailable. Caller iterates
    /// <see cref="StreamingChatResult.Tokens"/> as chunks arrive.
    /// </summary>
    /// <param name="query">User's question.</param>
    /// <param name="pathScopes">Optional path prefixes to scope context search.</param>
    /// <param name="ct">Cancellation token.</param>
    public async Task<StreamingChatResult> ChatStreamingWithSourcesAsync(
        string query,
        string[]? pathScopes = null,
        string? agentContextPrompt = null,
        bool reasoningOff = false,
        IReadOnlyList<PriorTurn>? priorTurns = null,
        CancellationToken ct = default)
    {
        // The retrieval query carries the latest prior user turn, so a follow-up like "and the
        // auth part?" still names the subject. Only the query is enriched — the answer is still
        // generated against <paramref name="query"/> as typed, over the prior thread.
        var retrievalQuery = SearchQueryWithPriorTurn(query, priorTurns);

        if (!IsLlmAvailable)
        {
            // The fallback searches with the enriched query but shows no prior thread, because
            // there is no model to read one.
            var fallback = await FallbackSearchAsync(retrievalQuery, pathScopes, ct);
            return new StreamingChatResult([], FallbackTokens(fallback), RetrievalStatus.Empty);
        }

        var (contextItems, retrievalStatus) = await GatherContextAsync(retrievalQuery, pathScopes, ct);
        var sources = ToSources(contextItems, pathScopes);

        // The prompt carries the question as typed, while retrieval used the enriched query. This
        // keeps the earlier turn from being repeated as part of the question.
        var prompt = BuildUserPrompt(query, contextItems, priorTurns);
        LogChatStream(_logger, query.Length, contextItems.Count);

        var systemPrompt = ComposeSystemPrompt(_chatOptions.SystemPrompt, agentContextPrompt);
        // The token stream is lazy. No completion starts until the caller iterates Tokens, but the
        // sources are already final here.
        return new StreamingChatResult(
            sources,
            StreamWithEmptyAnswerRescue(prompt, systemPrompt, query.Length, contextItems.Count, reasoningOff, ct),
            retrievalStatus);
    }

    /// <summary>
    /// Whether a telemetry sink was wired in. <see cref="IRagTelemetrySink.Null"/> is a
    /// process-wide singleton, so an identity check is exact.
    /// </summary>
    internal bool HasTelemetrySink => !ReferenceEquals(_telemetry, IRagTelemetrySink.Null);

    /// <summary>
    /// Builds the completion options from the configured temperature and token limit, and turns
    /// reasoning off when <paramref name="reasoningOff"/> asks for it.
    /// </summary>
    private CompletionOptions BuildCompletionOptions(
        string systemPrompt,
        int userPromptLength,
        bool reasoningOff)
    {
        var options = new CompletionOptions { SystemPrompt = systemPrompt, Temperature = _chatOptions.Temperature, MaxTokens = _chatOptions.MaxTokens };
        // The system prompt length includes any agent context. The static count is the configured
        // part alone, so the difference is the agent context plus its separator.
        LogCompletionRequest(_logger, systemPrompt.Length, _chatOptions.SystemPrompt?.Length ?? 0, userPromptLength,
            reasoningOff ? "off" : "model default", _chatOptions.Temperature, _chatOptions.MaxTokens);

        // A record copy sets Thinking only when reasoning is off. Otherwise the service's default
        // is left untouched.
        return reasoningOff ? options with { Thinking = ThinkingMode.Off } : options;
    }

    /// <summary>
    /// Streams <paramref name="prompt"/>; if the stream ends without a single non-whitespace token
    /// and reasoning was not already off, it streams once more with reasoning off.
    /// </summary>
    private async IAsyncEnumerable<string> StreamWithEmptyAnswerRescue(
        string prompt,
        string systemPrompt,
        int queryLength,
        int contextCount,
        bool reasoningOff,
        [EnumeratorCancellation] CancellationToken ct)
    {
        var sawToken = false;

        // The first stream is disposed before the retry opens, so two completions never run at
        // once on the same service.
        await using (var enumerator = _completionService!.CompleteStreamingAsync(
            prompt, BuildCompletionOptions(systemPrompt, prompt.Length, reasoningOff), ct).GetAsyncEnumerator())
        {
            while (await enumerator.MoveNextAsync())
            {
                var token = enumerator.Current;
                // Whitespace-only tokens are still yielded, so they reach the caller before any
                // retry output. They just don't count as an answer when deciding whether to retry.
                sawToken |= !string.IsNullOrWhiteSpace(token);
                yield return token;
            }
        }

        // A retry happens only when this attempt ran with the model's default reasoning and
        // produced no visible text. If the caller already asked for reasoning off, there is
        // nothing different left to try.
        if (sawToken || reasoningOff)
        {
            if (!sawToken)
            {
                // Already retried with reasoning off — the model produced nothing. An empty
                // reply is a real state the caller can surface; a re-run would only repeat it.
                LogEmptyAnswer(_logger, queryLength, contextCount, "empty with reasoning already off — returning it as it is");
            }
            yield break;
        }

        LogEmptyAnswer(_logger, queryLength, contextCount, "retrying once with reasoning off");
        await using (var retry = _completionService.CompleteStreamingAsync(
            prompt, BuildCompletionOptions(systemPrompt, prompt.Length, reasoningOff: true), ct).GetAsyncEnumerator())
        {
            while (await retry.MoveNextAsync())
            {
                var token = retry.Current;
                sawToken |= !string.IsNullOrWhiteSpace(token);
                yield return token;
            }
        }

        if (!sawToken)
        {
            LogEmptyAnswer(_logger, queryLength, contextCount, "the retry was empty too — returning it as it is");
        }
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Chat: prompt {Length} chars, context {ContextCount} items")]
    private static partial void LogChat(ILogger logger, int length, int contextCount);

    [LoggerMessage(Level = LogLevel.Information, Message = "Chat streaming: prompt {Length} chars, context {ContextCount} items")]
    private static partial void LogChatStream(ILogger logger, int length, int contextCount);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Chat completion request: system prompt {SystemChars} chars ({StaticChars} from the configured prompt), user prompt {UserChars} chars, reasoning {Reasoning}, temperature {Temperature}, max tokens {MaxTokens}")]
    private static partial void LogCompletionRequest(ILogger logger, int systemChars, int staticChars, int userChars, string reasoning, float temperature, int maxTokens);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Context found for '{Query}': {Count} items")]
    private static partial void LogContextFound(ILogger logger, string query, int count);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Chat completion returned an empty answer (query {Length} chars, context {ContextCount} items) — {Action}")]
    private static partial void LogEmptyAnswer(ILogger logger, int length, int contextCount, string action);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Context search failed for '{Query}', proceeding without context")]
    private static partial void LogContextFailed(ILogger logger, string query, Exception exception);

    [LoggerMessage(Level = LogLevel.Information, Message = "[RAG-TRACE] retrieval pre query='{Query}' topK={TopK} minRerankScore={MinRerankScore} pathScope={PathScope}")]
    private static partial void LogRetrievalPre(ILogger logger, string query, int topK, float minRerankScore, string pathScope);

    [LoggerMessage(Level = LogLevel.Information, Message = "[RAG-TRACE] retrieval skipped — the query ({Length} chars) has no letter or digit")]
    private static partial void LogRetrievalSkipped(ILogger logger, int length);

    [LoggerMessage(Level = LogLevel.Information, Message = "[RAG-TRACE] rerank floor kept {Kept} of {Found} passages (best rerank score {Best:F5}, floor {Floor:F5})")]
    private static partial void LogRerankFloorApplied(ILogger logger, int found, int kept, float best, float floor);

    [LoggerMessage(Level = LogLevel.Information, Message = "[RAG-TRACE] retrieval hit [{Index}] {SourcePath} score={Score:F3} preview='{Preview}'")]
    private static partial void LogRetrievalHit(ILogger logger, int index, string sourcePath, float score, string preview);

    [LoggerMessage(Level = LogLevel.Information, Message = "[RAG-TRACE] retrieval empty query='{Query}' ({Found} passages found before any relevance floor) — chat will proceed without context")]
    private static partial void LogRetrievalEmpty(ILogger logger, string query, int found);

    private async Task<(List<FilerSearchResultItem> Items, RetrievalStatus Status)> GatherContextAsync(
        string query,
        string[]? pathScopes,
        CancellationToken ct)
    {
        if (!query.Any(char.IsLetterOrDigit))
        {
            // A query with no letter or digit has nothing to retrieve on. Vectorising it treats
            // punctuation as semantic content and can match an unrelated note.
            LogRetrievalSkipped(_logger, query.Length);
            return ([], RetrievalStatus.Empty);
        }
        // Null or empty scopes are logged as "(vault)", meaning the search is unscoped.
        LogRetrievalPre(_logger, query, _chatOptions.MaxContextResults, _chatOptions.MinRerankScore,
            pathScopes is null || pathScopes.Length == 0 ? "(vault)" : string.Join(";", pathScopes));
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var searchResult = await _searchService.SearchAsync(query, _chatOptions.MaxContextResults, 0f, pathScopes, null, true, ct);
            sw.Stop();
            // Keep only the passages that cleared the rerank floor — or know there were none to keep.
            var verdict = RerankFloor.Apply(searchResult, _chatOptions.MinRerankScore);
            var items = verdict.Kept.ToList();
            if (verdict.Applied && verdict.Dropped > 0)
            {
                // A missing best score is logged as 0.
                LogRerankFloorApplied(_logger, verdict.Considered, items.Count,
                    verdict.BestScore ?? 0f, _chatOptions.MinRerankScore);
            }
            // Precedence matters. Any kept passage on success is Ok. A failure is TimedOut only
            // when the error text contains "timed out" (case-insensitive), otherwise Error. A
            // success with nothing kept is NothingRelevant when the floor removed everything,
            // otherwise Empty.
            var status = searchResult.Success && items.Count > 0
                ? RetrievalStatus.Ok
                : !searchResult.Success
                    ? (searchResult.Error != null && searchResult.Error.Contains("timed out", StringComparison.OrdinalIgnoreCase)
                        ? RetrievalStatus.TimedOut
                        : RetrievalStatus.Error)
                    : verdict.NothingRelevant
                        ? RetrievalStatus.NothingRelevant
                        : RetrievalStatus.Empty;
            if (searchResult.Success && items.Count > 0)
            {
                _telemetry.OnRagRetrievalMs(sw.Elapsed.TotalMilliseconds, items.Count);
                LogContextFound(_logger, query, items.Count);
                // The guard skips building per-hit previews when Information logging is off.
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    for (var i = 0; i < items.Count; i++)
                    {
                        var item = items[i];
                        var preview = item.Content.Length <= 80 ? item.Content : item.Content[..80];
                        preview = preview.Replace('\n', ' ').Replace('\r', ' ');
                        LogRetrievalHit(_logger, i, item.SourcePath, item.Score, preview);
                    }
                }
                return (items, RetrievalStatus.Ok);
            }
            _telemetry.OnRagRetrievalMs(sw.Elapsed.TotalMilliseconds, 0);
            // This logs the count before the rerank floor, so a nonzero number here means the
            // floor dropped every passage.
            LogRetrievalEmpty(_logger, query, searchResult.Items.Count);
            // Zero-hit telemetry fires only for a scoped search that found nothing at all. Floor
            // drops, errors and unscoped searches are not counted.
            if (status == RetrievalStatus.Empty && pathScopes is { Length: > 0 })
                _telemetry.OnRagZeroHit(pathScopes.Length, query.Length);
            return (new List<FilerSearchResultItem>(), status);
        }
        catch (Exception ex)
        {
            sw.Stop();
            _telemetry.OnRagRetrievalMs(sw.Elapsed.TotalMilliseconds, 0);
            LogContextFailed(_logger, query, ex);
            return ([], RetrievalStatus.Error);
        }
    }

    /// <summary>
    /// The retrieval query for a follow-up turn: the current question plus the nearest preceding
    /// user turn, newest-most. Only the most recent prior user turn is used — the older ones add
    /// more noise to the retrieval query than context to it, and recency is what disambiguates.
    /// </summary>
    internal static string SearchQueryWithPriorTurn(string query, IReadOnlyList<PriorTurn>? priorTurns)
    {
        // The role match is exact and case-sensitive, so only turns whose Role is exactly "user"
        // count. Example: "and the auth part?" after "How does login work?" searches "and the auth
        // part?\nHow does login work?".
        var last = priorTurns?.LastOrDefault(t => t.Role == "user");
        // The null-forgiving access is covered by the whitespace check, which is true for a null
        // turn or null text.
        return string.IsNullOrWhiteSpace(last?.Text) ? query : query + "\n" + Clip(last!.Text);
    }

    internal static string BuildUserPrompt(string query, List<FilerSearchResultItem> context, IReadOnlyList<PriorTurn>? priorTurns = null)
    {
        // An empty list is treated the same as no list, so an empty prior-turn list never adds an
        // empty history heading.
        var prior = priorTurns is { Count: > 0 } ? priorTurns : null;

        // With no context and no history, the model gets the bare query with no headings at all.
        if (context.Count == 0 && prior is null)
        {
            return query;
        }

        var sb = new StringBuilder();

        // The thread goes first and the new question goes last — the model's last instruction is
        // the question itself, and "it"/"that"/"earlier one" resolve against what precedes it.
        if (prior is not null)
        {
            sb.AppendLine("### Earlier in this conversation");
            foreach (var turn in prior)
            {
                sb.AppendLine(CultureInfo.InvariantCulture, $"{(turn.Role == "user" ? "User" : "Assistant")}: {Clip(turn.Text)}");
            }
            sb.AppendLine();

            // A history with no context skips the File Context section and its separator entirely.
            if (context.Count == 0)
            {
                sb.AppendLine("### Question");
                sb.AppendLine(query);
                return sb.ToString();
            }
        }

        sb.AppendLine("### File Context");
        sb.AppendLine();

        for (var i = 0; i < context.Count; i++)
        {
            var item = context[i];
            // Numbering starts at 1 and the score uses invariant culture with two decimals, e.g.
            // 0.8765 prints as "0.88".
            sb.AppendLine(CultureInfo.InvariantCulture, $"**[{i + 1}] {item.SourcePath}** (score: {item.Score:F2})");
            sb.AppendLine(item.Content);
            sb.AppendLine();
        }

        sb.AppendLine("---");
        sb.AppendLine();
        sb.AppendLine("### Question");
        sb.AppendLine(query);

        return sb.ToString();
    }

    private static string Clip(string text)
    {
        var trimmed = text.Trim();
        // Text is trimmed before measuring. A 500-char turn becomes its first 400 chars plus "…",
        // 401 chars in all.
        return trimmed.Length <= PriorTurnMaxChars ? trimmed : trimmed[..PriorTurnMaxChars] + "…";
    }

    private async Task<string> FallbackSearchAsync(string query, string[]? pathScopes, CancellationToken ct)
    {
        // The fallback shows a fixed five results, independent of MaxContextResults.
        var searchResult = await _searchService.SearchAsync(query, 5, 0f, pathScopes, null, null, ct);

        if (!searchResult.Success)
        {
            return "Search failed: " + (searchResult.Error ?? "Unknown error");
        }

        if (searchResult.Items.Count == 0)
        {
            return "No relevant results found in the knowledge base. Try memorizing some files first.";
        }

        var output = $"Found {searchResult.ResultCount} relevant result(s) for: **{query}**\n\n";

        for (var i = 0; i < searchResult.Items.Count; i++)
        {
            var item = searchResult.Items[i];
            output += $"### [{i + 1}] {item.SourcePath}\n";
            output += $"Score: {item.Score:F2}\n\n";
            output += item.Content + "\n\n";
            output += "---\n\n";
        }

        return output;
    }

    /// <summary>Single whole-message chunk — used when streaming isn't available.</summary>
    private static async IAsyncEnumerable<string> FallbackTokens(string content)
    {
        // An async iterator needs an await. This one completes immediately, so the single chunk is
        // yielded without delay.
        await Task.CompletedTask;
        yield return content;
    }
}
