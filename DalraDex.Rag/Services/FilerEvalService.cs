/*
 * Runs a batch RAG evaluation: for each question it retrieves contexts through the search service,
 * generates an answer through the chat service, scores faithfulness and relevancy with the
 * response evaluator, and optionally scores answer coverage against the expected answer. RunAsync
 * drives the cases one after another in input order and collects the per-case results with the
 * total elapsed time. A failing case becomes a result carrying its error message and the run goes
 * on, while cancellation is let through and ends the whole run. Coverage is the only optional
 * step, and its absence or failure leaves the other scores intact.
 */
using FluxImprover.Evaluation;
using FluxImprover.Options;
using DalraDex.Rag.Evaluation;
using Microsoft.Extensions.Logging;

namespace DalraDex.Rag.Services;

/// <summary>
/// RAG 파이프라인 평가 서비스 (Faithfulness, Answer Relevancy).
/// FilerSearchService + FilerChatService 조합으로 검색→답변→평가 루프 수행.
/// </summary>
public sealed partial class FilerEvalService
{
    private readonly FilerSearchService _searchService;
    private readonly FilerChatService _chatService;
    private readonly IResponseEvaluator _evaluator;
    /// <summary>
    /// Optional; when it is null, every case gets a null coverage score.
    /// </summary>
    private readonly AnswerCoverageEvaluator? _answerCoverage;
    private readonly ILogger<FilerEvalService> _logger;

    public FilerEvalService(
        FilerSearchService searchService,
        FilerChatService chatService,
        IResponseEvaluator evaluator,
        ILogger<FilerEvalService> logger,
        AnswerCoverageEvaluator? answerCoverage = null)
    {
        _searchService = searchService;
        _chatService = chatService;
        _evaluator = evaluator;
        _answerCoverage = answerCoverage;
        _logger = logger;
    }

    #region LoggerMessage

    [LoggerMessage(Level = LogLevel.Information, Message = "RAG 평가 시작: {Count}개 케이스")]
    private static partial void LogRunStarted(ILogger logger, int count);

    [LoggerMessage(Level = LogLevel.Information, Message = "RAG 평가 완료: {Total}개 중 {Success}개 성공 ({ElapsedSeconds:F1}초)")]
    private static partial void LogRunCompleted(ILogger logger, int total, int success, double elapsedSeconds);

    [LoggerMessage(Level = LogLevel.Debug, Message = "케이스 시작: '{Question}'")]
    private static partial void LogCaseStarted(ILogger logger, string question);

    [LoggerMessage(Level = LogLevel.Debug, Message = "케이스 완료: '{Question}' F={Faithfulness:F2} R={Relevancy:F2}")]
    private static partial void LogCaseCompleted(ILogger logger, string question, double faithfulness, double relevancy);

    [LoggerMessage(Level = LogLevel.Warning, Message = "케이스 실패: '{Question}'")]
    private static partial void LogCaseFailed(ILogger logger, string question, Exception? exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Answer coverage not scored for '{Question}'")]
    private static partial void LogCoverageFailed(ILogger logger, string question, Exception exception);

    #endregion

    public async Task<EvalRunResult> RunAsync(
        IEnumerable<QATestCase> testCases,
        CancellationToken ct = default)
    {
        // Materializes the input once, so the count can be logged and used as the list capacity
        // without enumerating a lazy sequence twice.
        var cases = testCases.ToList();
        if (cases.Count == 0)
        {
            // An empty batch returns a default result without logging a start or a completion.
            return new EvalRunResult();
        }

        LogRunStarted(_logger, cases.Count);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var results = new List<EvalCaseResult>(cases.Count);

        foreach (var testCase in cases)
        {
            // Checked between cases; a cancellation exception thrown inside a case is also
            // rethrown, because the catch filter in EvaluateSingleAsync excludes
            // OperationCanceledException.
            ct.ThrowIfCancellationRequested();
            var result = await EvaluateSingleAsync(testCase, ct);
            results.Add(result);
        }

        sw.Stop();
        // A case counts as successful when its Error is null, and only the catch path in
        // EvaluateSingleAsync sets Error.
        var successCount = results.Count(r => r.Error is null);
        LogRunCompleted(_logger, cases.Count, successCount, sw.Elapsed.TotalSeconds);

        return new EvalRunResult
        {
            Cases = results,
            Duration = sw.Elapsed,
        };
    }

    private async Task<EvalCaseResult> EvaluateSingleAsync(
        QATestCase testCase,
        CancellationToken ct)
    {
        LogCaseStarted(_logger, testCase.Question);

        try
        {
            // 1. 검색으로 컨텍스트 수집
            var searchResult = await _searchService.SearchAsync(testCase.Question, topK: 10, ct: ct);
            // A failed search is turned into an exception so it takes the same catch path as any
            // other failure, with a fallback message when the service supplies none.
            if (!searchResult.Success)
            {
                throw new InvalidOperationException(searchResult.Error ?? "Search failed");
            }

            // Blank chunk contents are dropped, so the evaluator may receive fewer than the ten
            // requested contexts, or none at all.
            var contexts = searchResult.Items
                .Select(i => i.Content)
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .ToList();

            // 2. 컨텍스트 기반 답변 생성
            var answer = await _chatService.ChatAsync(testCase.Question, ct: ct);

            // 3. 평가
            var (faithfulness, relevancy) = await _evaluator.EvaluateAsync(
                testCase.Question, contexts, answer, ct);

            // 4. Answer coverage (needs BOTH surfaces — the answer we just produced and the golden answer).
            double? coverage = await ScoreCoverageAsync(testCase, answer, ct);

            // The completion log carries only faithfulness and relevancy, not coverage.
            LogCaseCompleted(_logger, testCase.Question, faithfulness, relevancy);

            return new EvalCaseResult
            {
                Question = testCase.Question,
                ExpectedAnswer = testCase.ExpectedAnswer,
                GeneratedAnswer = answer,
                RetrievedContexts = contexts,
                FaithfulnessScore = faithfulness,
                RelevancyScore = relevancy,
                AnswerCoverageScore = coverage,
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The case is recorded with an empty answer and no scores, so one failure does not
            // abort the cases that follow.
            LogCaseFailed(_logger, testCase.Question, ex);

            return new EvalCaseResult
            {
                Question = testCase.Question,
                ExpectedAnswer = testCase.ExpectedAnswer,
                GeneratedAnswer = string.Empty,
                Error = ex.Message,
            };
        }
    }

    /// <summary>
    /// Scores how much of <see cref="QATestCase.ExpectedAnswer"/> (the golden) the generated answer
    /// actually carries, as its own metric. Returns <c>null</c> when coverage can't apply — no golden
    /// (retrieval-only QA), no answer, or the evaluator isn't wired (DI keeps it optional, since the
    /// metric needs an embedder/LLM pair) — so an eval without it behaves exactly as before.
    /// </summary>
    private async Task<double?> ScoreCoverageAsync(
        QATestCase testCase, string answer, CancellationToken ct)
    {
        // Any of these conditions skips the judge call and yields null rather than a zero score,
        // so a missing golden answer is not counted as zero coverage.
        if (_answerCoverage is null
            || string.IsNullOrWhiteSpace(testCase.ExpectedAnswer)
            || string.IsNullOrWhiteSpace(answer))
        {
            return null;
        }

        try
        {
            var result = await _answerCoverage.EvaluateAsync(
                answer, testCase.ExpectedAnswer,
                new EvaluationOptions { Temperature = 0f },  // deterministic judge score
                ct);
            return result.Score;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A coverage failure must not sink the case's faithfulness/relevancy scores — log and move on.
            LogCoverageFailed(_logger, testCase.Question, ex);
            return null;
        }
    }
}
