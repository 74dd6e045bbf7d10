/*
 * Serves POST /api/eval, which turns request questions and optional expected answers into
 * QATestCase values, runs them through FilerEvalService, and copies the returned summary into
 * EvalResponse and EvalCaseResponse shapes. Per-case scores and errors and the summary averages
 * are passed through without change. Any exception from the run becomes a 500 problem response.
 */
using System.Text.Json.Serialization;
using DalraDex.Rag.Evaluation;
using DalraDex.Rag.Services;

namespace DalraDex.Mcp.Endpoints;

public sealed class EvalRequest
{
    public List<EvalCaseInput>? Cases { get; init; }
}

public sealed class EvalCaseInput
{
    public required string Question { get; init; }

    /// <summary>
    /// Only this property has a fixed snake_case JSON name; the others use the serializer's default
    /// naming.
    /// </summary>
    [JsonPropertyName("expected_answer")]
    public string? ExpectedAnswer { get; init; }
}

public sealed class EvalResponse
{
    public List<EvalCaseResponse> Cases { get; init; } = new();
    public double AverageFaithfulness { get; init; }
    public double AverageRelevancy { get; init; }
    /// <summary>
    /// Copied straight from the summary, so a null average stays null in the response.
    /// </summary>
    public double? AverageAnswerCoverage { get; init; }
    public double OverallScore { get; init; }
    public int ErrorCount { get; init; }
    public long DurationMs { get; init; }
}

public sealed class EvalCaseResponse
{
    public required string Question { get; init; }
    public string? ExpectedAnswer { get; init; }
    public required string GeneratedAnswer { get; init; }
    public IReadOnlyList<string> RetrievedContexts { get; init; } = [];
    public double FaithfulnessScore { get; init; }
    public double RelevancyScore { get; init; }
    public double? AnswerCoverageScore { get; init; }
    public string? Error { get; init; }
}

public static class EvalEndpoints
{
    public static void MapEvalEndpoints(this WebApplication app)
    {
        app.MapPost("/api/eval", HandleRunEval);
    }

    private static async Task<IResult> HandleRunEval(
        EvalRequest request,
        FilerEvalService evalService,
        CancellationToken cancellationToken)
    {
        try
        {
            // A missing Cases list becomes an empty sequence, so the service gets zero cases
            // instead of a null. The Select is lazy: the QATestCase values are built only when
            // RunAsync enumerates them.
            var cases = (request.Cases ?? [])
                .Select(c => new QATestCase(c.Question, c.ExpectedAnswer));

            var summary = await evalService.RunAsync(cases, cancellationToken);

            return Results.Ok(new EvalResponse
            {
                Cases = summary.Cases.Select(c => new EvalCaseResponse
                {
                    Question = c.Question,
                    ExpectedAnswer = c.ExpectedAnswer,
                    GeneratedAnswer = c.GeneratedAnswer,
                    RetrievedContexts = c.RetrievedContexts,
                    FaithfulnessScore = c.FaithfulnessScore,
                    RelevancyScore = c.RelevancyScore,
                    AnswerCoverageScore = c.AnswerCoverageScore,
                    Error = c.Error
                }).ToList(),
                AverageFaithfulness = summary.AverageFaithfulness,
                AverageRelevancy = summary.AverageRelevancy,
                AverageAnswerCoverage = summary.AverageAnswerCoverage,
                OverallScore = summary.OverallScore,
                ErrorCount = summary.ErrorCount,
                DurationMs = (long)summary.Duration.TotalMilliseconds
            });
        }
        catch (Exception ex)
        {
            // Every exception, including cancellation, lands here; its message becomes the problem
            // detail.
            return Results.Problem(ex.Message, statusCode: 500, title: "Evaluation failed");
        }
    }
}
