/*
 * Generates question-answer pairs for one file already indexed in a vault. It looks up the file's
 * entry, pulls the file's chunks back through a path-scoped search, hands the non-empty chunks to
 * a QA pipeline in one batch, and maps the pipeline output into plain result objects. Inside
 * GenerateQAAsync, every failure, expected or thrown, comes back as a FilerQAResult with Success
 * false and an Error message instead of an exception. The pipeline is optional: without it the
 * service reports itself unavailable and returns before touching the vault.
 */
using System.Diagnostics;
using FluxFeed.Domain.Entities;
using FluxFeed.Interfaces;
using FluxImprover.Models;
using FluxImprover.Options;
using FluxImprover.QAGeneration;
using Microsoft.Extensions.Logging;

namespace DalraDex.Rag.Services;

public sealed partial class FilerQAService
{
    private readonly IVault _vault;
    /// <summary>
    /// Null when QA generation is not configured; IsAvailable and GenerateQAAsync both test it.
    /// </summary>
    private readonly QAPipeline? _pipeline;
    private readonly ILogger<FilerQAService> _logger;

    public FilerQAService(IVault vault, ILogger<FilerQAService> logger, QAPipeline? pipeline = null)
    {
        _vault = vault;
        _logger = logger;
        _pipeline = pipeline;
    }

    public bool IsAvailable => _pipeline is not null;

    /// <summary>
    /// Returns at most maxPairs pairs; a maxPairs of 0 or less still sends one pair per chunk to
    /// the pipeline, but Take then yields an empty list with Success true.
    /// </summary>
    public async Task<FilerQAResult> GenerateQAAsync(
        string filePath, int maxPairs = 10, bool skipFiltering = false,
        CancellationToken ct = default)
    {
        if (_pipeline is null)
            return new FilerQAResult { Success = false, Error = "QA generation is not available. Enable FluxImprover in configuration." };

        var sw = Stopwatch.StartNew();
        try
        {
            // Get file metadata to find chunk count
            var fileEntry = await _vault.GetAsync(filePath, ct);
            if (fileEntry is null)
                return new FilerQAResult { Success = false, Error = $"File not found in knowledge base: {filePath}" };
            // An entry with zero chunks is rejected before any search, and ChunkCount also bounds
            // TopK below.
            if (fileEntry.ChunkCount == 0)
                return new FilerQAResult { Success = false, Error = $"File has no indexed chunks: {filePath}" };

            // Retrieve chunks belonging to the specified file via search with path scope
            var searchOptions = new VaultSearchOptions
            {
                PathScope = new[] { filePath },
                TopK = Math.Min(fileEntry.ChunkCount, 100),
                MinScore = 0.0f,
                IncludeContent = true,
            };

            // Use a generic query to retrieve document content.
            // The vault search requires a non-empty query for similarity ranking.
            var fileName = Path.GetFileNameWithoutExtension(filePath);
            // The file name only acts as the similarity query, while the path scope picks which
            // chunks come back; TopK = min(ChunkCount, 100), so a 250-chunk file contributes at
            // most 100 chunks.
            VaultSearchResult searchResult;
            // Search failures get their own Warning log and a message naming the file;
            // cancellation is excluded here so it reaches the outer catch.
            try
            {
                searchResult = await _vault.SearchAsync(fileName, searchOptions, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                sw.Stop();
                LogVaultSearchFailed(_logger, filePath, ex);
                return new FilerQAResult
                {
                    Success = false,
                    Error = $"Vault search failed for file '{filePath}': {ex.Message}",
                    ProcessingTimeMs = sw.ElapsedMilliseconds,
                };
            }

            if (searchResult.Items.Count == 0)
                return new FilerQAResult { Success = false, Error = $"No chunks retrieved for file: {filePath}" };

            LogChunksRetrieved(_logger, filePath, searchResult.Items.Count);

            // Convert search results to FluxImprover Chunk objects
            var chunks = searchResult.Items
                .Where(item => !string.IsNullOrWhiteSpace(item.Content))
                .Select(item => new Chunk
                {
                    Id = $"{item.SourcePath}:{item.ChunkIndex}",
                    Content = item.Content!,
                })
                .ToList();

            // Items with null or whitespace content were dropped above, and each chunk id joins
            // source path and chunk index, for example "notes.md:3".
            if (chunks.Count == 0)
                return new FilerQAResult { Success = false, Error = $"No non-empty chunks found for file: {filePath}" };

            // File isolation: generate maxPairs total, distributed across chunks.
            // pairsPerChunk = ceil(maxPairs / chunkCount), minimum 1.
            var pairsPerChunk = Math.Max(1, (int)Math.Ceiling((double)maxPairs / chunks.Count));

            // Ceiling spreads maxPairs over the chunks: 10 pairs over 3 chunks gives ceil(3.33) =
            // 4 per chunk, up to 12 pairs, which Take later trims to 10; 10 pairs over 20 chunks
            // gives ceil(0.5) = 1, up to 20 pairs, again trimmed to 10.
            var pipelineOptions = new QAPipelineOptions
            {
                GenerationOptions = new QAGenerationOptions
                {
                    PairsPerChunk = pairsPerChunk,
                },
                SkipFiltering = skipFiltering,
                SourceId = filePath,
            };

            LogGenerating(_logger, filePath, chunks.Count, pairsPerChunk);

            var pipelineResults = await _pipeline.ExecuteFromChunksBatchAsync(chunks, pipelineOptions, ct);

            // Safety cap: truncate to requested count in case ceiling exceeds maxPairs
            var allPairs = pipelineResults.SelectMany(r => r.QAPairs).Take(maxPairs).ToList();
            // Both totals are summed over every batch result before truncation, so GeneratedCount
            // can exceed the number of returned pairs.
            var totalGenerated = pipelineResults.Sum(r => r.GeneratedCount);
            var totalFiltered = pipelineResults.Sum(r => r.FilteredCount);

            sw.Stop();
            LogGenerationCompleted(_logger, filePath, allPairs.Count, totalGenerated);

            // Quality scores stay null for any pair that carries no Evaluation.
            return new FilerQAResult
            {
                Success = true,
                FilePath = filePath,
                QAPairs = allPairs.Select(p => new FilerQAPair
                {
                    Question = p.Question,
                    Answer = p.Answer,
                    SourceId = p.SourceId,
                    Faithfulness = p.Evaluation?.Faithfulness,
                    Relevancy = p.Evaluation?.Relevancy,
                    Answerability = p.Evaluation?.Answerability,
                }).ToList(),
                GeneratedCount = totalGenerated,
                FilteredCount = totalFiltered,
                ChunksUsed = chunks.Count,
                ProcessingTimeMs = sw.ElapsedMilliseconds,
            };
        }
        catch (Exception ex)
        {
            // Catches everything else, cancellation included, returning the exception message with
            // elapsed time; the early validation returns leave ProcessingTimeMs at 0.
            sw.Stop();
            LogGenerationFailed(_logger, filePath, ex);
            return new FilerQAResult
            {
                Success = false,
                Error = ex.Message,
                ProcessingTimeMs = sw.ElapsedMilliseconds,
            };
        }
    }

    /// <summary>
    /// The logging source generator supplies these bodies and binds placeholders to parameters by
    /// name, so the order in the message need not match the signature.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "Retrieved {Count} chunks for QA generation: {FilePath}")]
    private static partial void LogChunksRetrieved(ILogger logger, string filePath, int count);

    [LoggerMessage(Level = LogLevel.Information, Message = "Generating QA pairs: {FilePath} ({ChunkCount} chunks, {PairsPerChunk} pairs/chunk)")]
    private static partial void LogGenerating(ILogger logger, string filePath, int chunkCount, int pairsPerChunk);

    [LoggerMessage(Level = LogLevel.Information, Message = "QA generation completed: {FilePath} ({PairCount} pairs from {GeneratedCount} generated)")]
    private static partial void LogGenerationCompleted(ILogger logger, string filePath, int pairCount, int generatedCount);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Vault search failed for QA generation: {FilePath}")]
    private static partial void LogVaultSearchFailed(ILogger logger, string filePath, Exception exception);

    [LoggerMessage(Level = LogLevel.Error, Message = "QA generation failed: {FilePath}")]
    private static partial void LogGenerationFailed(ILogger logger, string filePath, Exception exception);
}

/// <summary>
/// Outcome of one GenerateQAAsync call; on failure only Error, and for thrown errors
/// ProcessingTimeMs, are set.
/// </summary>
public sealed class FilerQAResult
{
    public bool Success { get; init; }
    public string? FilePath { get; init; }
    /// <summary>
    /// Starts as an empty list, so callers can enumerate it without a null check even on failure.
    /// </summary>
    public List<FilerQAPair> QAPairs { get; init; } = new();
    public int GeneratedCount { get; init; }
    public int FilteredCount { get; init; }
    public int ChunksUsed { get; init; }
    public long ProcessingTimeMs { get; init; }
    public string? Error { get; init; }
}

/// <summary>
/// One generated pair flattened from the pipeline's output, with its optional evaluation scores.
/// </summary>
public sealed class FilerQAPair
{
    public string Question { get; init; } = string.Empty;
    public string Answer { get; init; } = string.Empty;
    public string? SourceId { get; init; }
    public double? Faithfulness { get; init; }
    public double? Relevancy { get; init; }
    public double? Answerability { get; init; }
}
