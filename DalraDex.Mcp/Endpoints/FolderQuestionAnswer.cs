using System.Text;
using System.Text.Json;
using DalraDex.Mcp.Diagnostics;
using DalraDex.Mcp.Sessions;
using DalraDex.Mcp.WorkingAgent.AgentTree;
using DalraDex.Rag.Services;
using DalraDex.Security;
using FluxGuard;
using MelnoTro.Host.Protocol;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace DalraDex.Mcp.Endpoints;

/// <summary>
/// The folder Q&amp;A fast path: when a working folder is bound and the live chat route is local, a question turn
/// is answered from the folder's own index — a single RAG round over the conversation so far — instead of being
/// handed to the streaming CLI subprocess. What the round cannot answer still falls through to the agent loop
/// (<see cref="ChatEndpoints"/>), which searches over MCP and reads files.
///
/// Only an answerable retrieval or an empty folder scope stands as the folder's answer; any other retrieval
/// outcome hands the turn to the agent loop.
/// Anything the round answers is streamed as a normal chat turn: reference, text deltas, guards, turn_end. A
/// crash or early return before answering leaves the turn untouched for the caller's fallback path.
/// </summary>
internal static partial class FolderQuestionAnswer
{
    /// <summary>Strongest hits listed in the "Reference:" strip, matching the chat turns' source panel.</summary>
    private const int MaxReferenceSources = 5;

    /// <summary>
    /// Conversation exchanges the round carries beyond the current question (the current question plus up to two
    /// prior exchanges), so a follow-up question can be resolved against what was said just before it.
    /// </summary>
    internal const int PriorExchanges = 2;

    /// <summary>
    /// The gate: a working folder is bound, the live route is local, and the turn reads as a question rather
    /// than a command (QuestionTurnClassifier). Hosts without the chat service are unaffected.
    /// </summary>
    internal static bool Applies(IServiceProvider services, string content, string? model, TurnToolScope? scope)
    {
        // A turn that names a model or a tool scope never takes the fast path.
        if (model is null && scope is null
            && services.GetService<FilerChatService>() is not null
            // This gate is about whether the LOCAL model may answer via RAG, so the resolved route must be local.
            && services.GetService<LiveChatRouteResolver>()?.Resolve().IsLocal == true)
        {
            // When the folder's index is not in a usable state, route the turn to the streaming agent instead,
            // which searches over MCP. Hosts without the gate are unaffected.
            var gate = services.GetService<IFolderScopeIndexGate>();
            // A missing gate counts as usable; only an explicit false sends the turn to the agent.
            if (gate?.IsRagInUsableState() == false)
                return false;
            return QuestionTurnClassifier.IsQuestion(content);
        }

        return false;
    }

    /// <summary>
    /// The turn's RAG round: the working folder bound to the session, the session's bound agent prompt, and the
    /// conversation so far (<see cref="PriorExchanges"/> completed exchanges preceding this question), run with
    /// the judge enabled.
    ///
    /// Returns a prepared round with no result when the custom input guard blocks the turn, and null when the
    /// retrieval outcome is not one the fast path answers from, so the turn goes to the agent loop instead.
    /// </summary>
    internal static async Task<Prepared?> PrepareAsync(
        HttpContext ctx, string sessionId, string content, CancellationToken ct)
    {
        // The round's own input guard: a blocked turn must not be answered here.
        if (FilerCustomGuardRules.CheckInput(content).Matched)
            return new Prepared(null, null);

        var services = ctx.RequestServices;
        var scope = services.GetService<ISessionScopeProvider>();
        // Set before resolving path scopes so they resolve for this session.
        if (scope is not null)
            scope.SessionId = sessionId;
        var pathScopes = await ChatEndpoints.ResolvePathScopesAsync(null, scope, ct);
        var agentPrompt = await ChatEndpoints.ResolveAgentContextPromptAsync(
            pathScopes, services.GetService<AgentContextResolver>(), ct);

        var chat = services.GetRequiredService<FilerChatService>();
        // The session's own transcript supplies the prior turns.
        var priorTurns = await PriorTurnsAsync(
            services.GetService<AgentProcessManager>()?.Get(sessionId)?.TranscriptPath, content);
        var result = await chat.ChatStreamingWithSourcesAsync(
            content, pathScopes, agentPrompt, priorTurns: priorTurns, ct: ct);
        // The retrieval has already run here; its result is dropped and the agent loop starts
        // over.
        if (!AnswersFrom(result.RetrievalStatus))
        {
            var logger = services.GetService<ILoggerFactory>()?.CreateLogger("DalraDex.Mcp.FolderQuestionAnswer");
            if (logger is not null)
                LogHandedToAgentLoop(logger, sessionId, result.RetrievalStatus);
            return null;
        }

        return new Prepared(result, pathScopes);
    }

    /// <summary>
    /// Which retrieval outcomes the fast path answers from: <c>Answerable</c> and <c>ScopeEmpty</c> (the folder
    /// has nothing to search). Every other outcome hands the turn to the agent loop.
    ///</summary>
    /// <param name="status">The turn's retrieval outcome (<see cref="RetrievalStatusWire"/>).</param>
    internal static bool AnswersFrom(RetrievalStatus status)
    {
        return status is RetrievalStatus.Answerable or RetrievalStatus.ScopeEmpty;
    }

    /// <summary>
    /// Streams a prepared round as a normal chat turn: reference (selected folder), text deltas, guards,
    /// turn_end. Mirrors the agent path's per-turn event set so the client's turn-done bookkeeping is shared.
    /// </summary>
    internal static async Task StreamAsync(
        HttpContext ctx,
        string sessionId,
        string content,
        Prepared prepared,
        StringBuilder assistantText,
        System.Action touch,
        CancellationToken ct)
    {
        // The full input check, FluxGuard included, runs here. A block still ends with turn_end so
        // the client closes the turn.
        var inputGuard = await CheckInputAsync(ctx, content, ct);
        if (inputGuard.Block is { } blocked)
        {
            await WriteAsync(ctx, "error", new ErrorEvent(blocked), ct);
            await WriteAsync(ctx, "turn_end", new TurnEndEvent(), ct);
            return;
        }

        var (result, pathScopes) = prepared;
        // Strongest five by score. The rank in the id keeps ids unique even when two hits share a
        // chunk index.
        var sources = result.Sources
            .OrderByDescending(s => s.Score)
            .Take(MaxReferenceSources)
            .Select((s, idx) => new ReferenceSource(
                Id: $"{sessionId}:answer:{idx}:{s.ChunkIndex}",
                Title: s.FileName ?? Path.GetFileName(s.SourcePath) ?? s.SourcePath,
                Path: s.SourcePath,
                ScorePct: s.Score,
                Snippet: s.Snippet,
                Scope: s.ScopePath))
            .ToList();
        // Only the first scope is reported as the selected folder.
        var scopePath = pathScopes is { Length: > 0 } ? pathScopes[0] : null;
        // The answer's provenance, emitted BEFORE any text streams so the panel is in place while the answer
        // reads out. The retrieval status travels with it (RetrievalStatusWire).
        await WriteAsync(ctx, "reference", new ReferenceEvent(
            sources, scopePath, RetrievalStatusWire.For(result.RetrievalStatus)), ct);
        touch();

        await foreach (var token in result.Tokens.WithCancellation(ct))
        {
            // Empty tokens are skipped so no empty delta reaches the client or the transcript
            // text.
            if (token.Length == 0)
                continue;
            assistantText.Append(token);
            await WriteAsync(ctx, "text_delta", new TextDeltaEvent(token), ct);
            touch();
        }

        // Output guard: the answer is complete only now, and the client consumes `guard:input`/`guard:output`
        // and the `turn_end` that follows them in one stream.
        var outputVerdict = await CheckOutputAsync(ctx, content, assistantText.ToString(), ct);
        // The input verdict is sent only now, next to the output verdict and just ahead of
        // turn_end.
        await ctx.Response.WriteAsync(GuardEventFrame("input", inputGuard.Verdict), ct);
        if (outputVerdict is not null)
            await ctx.Response.WriteAsync(GuardEventFrame("output", outputVerdict), ct);

        await WriteAsync(ctx, "turn_end", new TurnEndEvent(), ct);
    }

    /// <summary>
    /// The user turn through FluxGuard's input leg — passes through when the guard is absent; the verdict is the
    /// guard probe's kind.
    /// </summary>
    internal static async Task<(string? Block, string Verdict)> CheckInputAsync(
        HttpContext ctx, string content, CancellationToken ct)
    {
        // The custom pattern list first, so a matched turn is blocked before the guard runs.
        var custom = FilerCustomGuardRules.CheckInput(content);
        if (custom.Matched)
            return (FilerCustomGuardRules.BlockedMessage(custom.Reason, custom.AgentInstruction), "pass");

        var guard = ctx.RequestServices.GetService<IFluxGuard>();
        if (guard is null) return (null, "pass");
        var logger = ctx.RequestServices.GetService<ILoggerFactory>()?.CreateLogger("DalraDex.Mcp.InputGuard");
        var probe = await FluxGuardProbe.RunInputAsync(guard, content,
            line =>
            {
                if (logger is not null)
                    LogGuardLine(logger, line);
            }, ct);
        if (probe.Detail is { } failure)
            ctx.RequestServices.GetService<IDefensivePathTracker>()?.Record(
                FluxGuardProbe.DefensiveCategory("input"), failure);
        return (null, probe.Kind);
    }

    /// <summary>The answer's output leg. Returns the guard's verdict, or null on pass-through/no-answer.</summary>
    internal static async Task<string?> CheckOutputAsync(
        HttpContext ctx, string question, string answer, CancellationToken ct)
    {
        var guard = ctx.RequestServices.GetService<IFluxGuard>();
        // An empty answer has nothing to check, so there is no output frame.
        if (guard is null || answer.Length == 0) return null;
        var logger = ctx.RequestServices.GetService<ILoggerFactory>()?.CreateLogger("DalraDex.Mcp.InputGuard");
        var probe = await FluxGuardProbe.RunOutputAsync(guard, question, answer,
            line =>
            {
                if (logger is not null)
                    LogGuardLine(logger, line);
            }, ct);
        if (probe.Detail is { } failure)
            ctx.RequestServices.GetService<IDefensivePathTracker>()?.Record(
                FluxGuardProbe.DefensiveCategory("output"), failure);
        return probe.Kind;
    }

    /// <summary>The guard stage as an SSE frame the client forwards into its debug log.</summary>
    internal static string GuardEventFrame(string stage, string verdict) =>
        "event: guard\ndata: " + JsonSerializer.Serialize(new { type = "guard", stage, verdict }) + "\n\n";

    /// <summary>
    /// The conversation as the session has it, read from the session's transcript file. Null when the session
    /// has no transcript yet or no usable rows.
    /// </summary>
    internal static async Task<IReadOnlyList<PriorTurn>?> PriorTurnsAsync(string? transcriptPath, string current)
    {
        if (transcriptPath is null)
            return null;
        var history = new List<HistoryMessageDto>();
        await foreach (var message in SessionFileReader.ReadHistoryAsync(transcriptPath))
            history.Add(message);

        return PriorTurns(history, current);
    }

    /// <summary>
    /// The transcript prefix as a prior-turn window, bounded to <see cref="PriorExchanges"/> exchanges: a trailing
    /// duplicate of the current question is dropped, and rows without text are skipped.
    /// </summary>
    internal static IReadOnlyList<PriorTurn>? PriorTurns(IReadOnlyList<HistoryMessageDto> history, string current)
    {
        var count = history.Count;
        // Only a final user row with exactly the current text is dropped, so the question is not
        // counted as its own prior turn.
        if (count > 0 && history[count - 1].Role == "user" && history[count - 1].Content == current)
            count--;
        var turns = history.Take(count)
            .Where(m => !string.IsNullOrWhiteSpace(m.Content))
            .Select(m => new PriorTurn(m.Role == "user" ? "user" : "assistant", m.Content))
            .TakeLast(PriorExchanges * 2)
            .ToList();
        return turns.Count > 0 ? turns : null;
    }

    /// <summary>Prepared round — the completed retrieval plus the scope it ran over (null on the unscoped fallback).</summary>
    internal sealed record Prepared(StreamingChatResult Result, string[]? PathScopes);

    [LoggerMessage(Level = LogLevel.Information, Message = "[host:guard] {Line}")]
    private static partial void LogGuardLine(ILogger logger, string line);

    [LoggerMessage(Level = LogLevel.Information, Message =
        "Session {SessionId}: the folder's retrieval came back {Status} — the question goes to the agent loop, "
        + "which can read the files")]
    private static partial void LogHandedToAgentLoop(ILogger logger, string sessionId, RetrievalStatus status);

    private static async Task WriteAsync(HttpContext ctx, string name, ServerEvent evt, CancellationToken ct)
    {
        // Each event is flushed at once so the client sees it while the turn is still streaming.
        var json = JsonSerializer.Serialize(evt, SessionEndpoints.JsonOpts);
        await ctx.Response.WriteAsync($"event: {name}\ndata: {json}\n\n", ct);
        await ctx.Response.Body.FlushAsync(ct);
    }
}
