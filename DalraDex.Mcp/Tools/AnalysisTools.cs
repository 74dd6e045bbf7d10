/*
 * Exposes four MCP tools that mostly wrap Filer services. Each opens a DI scope, resolves one
 * service, calls it and copies the service's answer into a tool result carrying Success and Error.
 * AnalyzeFile and GenerateQA first pass the path through ToolPathRefusal.For and return a failed
 * result with the refusal text before any scope is opened. GetStatus and GetFileInfo skip that
 * gate. The injected scope factory is the only state the tools share.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using DalraDex.Mcp.Status;
using DalraDex.Rag.Options;
using DalraDex.Rag.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using ModelContextProtocol.Server;

namespace DalraDex.Mcp.Tools;

/// <summary>
/// MCP tools for Filer analysis, QA, and status.
/// </summary>
/// <remarks>
/// Every operation resolves its services from a scope opened per call from
/// the injected scope factory.
/// </remarks>
[McpServerToolType]
public sealed class AnalysisTools(IServiceScopeFactory scopeFactory)
{
    /// <summary>
    /// Get the current status of the Filer knowledge base.
    /// </summary>
    [McpServerTool(Name = "get_status")]
    [Description("Get the current status of the Filer knowledge base, including entry counts, queue status, and storage info.")]
    public async Task<StatusResult> GetStatus(CancellationToken cancellationToken = default)
    {
        // The using declaration disposes the scope when the method returns, which is after the
        // awaited status call, so scoped services stay alive for the whole call.
        using var scope = scopeFactory.CreateScope();
        var vaultService = scope.ServiceProvider.GetRequiredService<FilerVaultService>();
        var ragOptions = scope.ServiceProvider.GetRequiredService<IOptions<FilerRagOptions>>();

        var status = await vaultService.GetStatusAsync(cancellationToken);

        // KnowledgeBaseStatus.From merges the vault status with the configured rag options.
        // Success is set to true without inspecting either, because this method has no failure
        // branch of its own.
        var result = KnowledgeBaseStatus.From(status, ragOptions.Value);
        return new StatusResult(result) { Success = true };
    }

    /// <summary>
    /// Get detailed information about a specific memorized file.
    /// </summary>
    [McpServerTool(Name = "get_file_info")]
    [Description("Get detailed information about a memorized file, including processing stage, chunk count, and metadata.")]
    public async Task<FileInfoResult> GetFileInfo(
        [Description("Absolute path to the file")] string filePath,
        CancellationToken cancellationToken = default)
    {
        using var scope = scopeFactory.CreateScope();
        var vaultService = scope.ServiceProvider.GetRequiredService<FilerVaultService>();

        // A null entry means the path has no record in the knowledge base. It becomes a failure
        // result carrying the path, not an exception.
        var entry = await vaultService.GetFileInfoAsync(filePath, cancellationToken);

        if (entry is null)
        {
            return new FileInfoResult
            {
                Success = false,
                Error = $"File not found in knowledge base: {filePath}"
            };
        }

        // FileName comes from the stored SourcePath, not from the caller's input: a SourcePath of
        // "/docs/a/report.pdf" gives "report.pdf". LastModified is filled from LastProcessedAt, so
        // it is the processing time. Stage and SyncStatus are sent as enum member names.
        return new FileInfoResult
        {
            Success = true,
            FilePath = entry.SourcePath,
            FileName = Path.GetFileName(entry.SourcePath),
            Stage = entry.Stage.ToString(),
            SyncStatus = entry.SyncStatus.ToString(),
            ChunkCount = entry.ChunkCount,
            FilepathHash = entry.FilepathHash,
            LastModified = entry.LastProcessedAt
        };
    }

    /// <summary>
    /// Analyze a file before memorization.
    /// </summary>
    [McpServerTool(Name = "analyze_file")]
    [Description("Analyze a file before memorization. Returns file size, format support, estimated chunk count, and processing warnings. Use this to check if a file is suitable for memorization.")]
    public AnalyzeFileResult AnalyzeFile(
        [Description("Absolute path to the file to analyze")] string filePath)
    {
        // For returns refusal text when the path is refused and null otherwise. The empty property
        // pattern binds that text only when it is non-null.
        if (ToolPathRefusal.For(filePath, null) is { } refused)
        {
            return new AnalyzeFileResult { Success = false, FilePath = filePath, Error = refused };
        }

        using var scope = scopeFactory.CreateScope();
        var analyzer = scope.ServiceProvider.GetRequiredService<FilerFileAnalyzer>();

        // Analyze is synchronous. Its own Success and Error are passed on, so this tool can still
        // report failure after the path gate has let the path through.
        var result = analyzer.Analyze(filePath);

        return new AnalyzeFileResult
        {
            Success = result.Success,
            FilePath = result.FilePath,
            FileName = result.FileName,
            Extension = result.Extension,
            FileSizeBytes = result.FileSizeBytes,
            FileSizeMB = result.FileSizeMB,
            IsFormatSupported = result.IsFormatSupported,
            ExceedsMaxSize = result.ExceedsMaxSize,
            IsLargeFile = result.IsLargeFile,
            SizeTier = result.SizeTier,
            MaxFileSizeMB = result.MaxFileSizeMB,
            EstimatedChunks = result.EstimatedChunks,
            Warnings = result.Warnings,
            CanMemorize = result.CanMemorize,
            Error = result.Error
        };
    }

    /// <summary>
    /// Generate QA pairs from a memorized file.
    /// </summary>
    /// <remarks>
    /// Requires FluxImprover to be enabled.
    /// </remarks>
    [McpServerTool(Name = "generate_qa")]
    [Description("Generate Golden QA pairs from a memorized file for RAG evaluation. Requires FluxImprover to be enabled.")]
    public async Task<GenerateQAResult> GenerateQA(
        [Description("Absolute path to a memorized file")] string filePath,
        [Description("Maximum QA pairs to generate (default: 10)")] int maxPairs = 10,
        [Description("Skip quality filtering for faster generation (default: false)")] bool skipFiltering = false,
        CancellationToken cancellationToken = default)
    {
        // Path gate: a refused path never reaches the QA service.
        if (ToolPathRefusal.For(filePath, null) is { } refused)
        {
            // FilePath echoes the caller's input, so a refused result still shows which path was
            // turned away.
            return new GenerateQAResult { Success = false, FilePath = filePath, Error = refused };
        }

        using var scope = scopeFactory.CreateScope();
        var qaService = scope.ServiceProvider.GetRequiredService<FilerQAService>();

        // maxPairs and skipFiltering are forwarded unchanged. Any bounds on maxPairs, such as zero
        // or negative values, are left to the QA service.
        var result = await qaService.GenerateQAAsync(filePath, maxPairs, skipFiltering, cancellationToken);

        // Select is lazy, and ToList runs the projection here while the scope is still open.
        // GeneratedCount and FilteredCount are copied from the service and are not recounted from
        // the projected list.
        return new GenerateQAResult
        {
            Success = result.Success,
            FilePath = result.FilePath,
            QAPairs = result.QAPairs.Select(p => new QAResultItem
            {
                Question = p.Question,
                Answer = p.Answer,
                SourceId = p.SourceId,
                Faithfulness = p.Faithfulness,
                Relevancy = p.Relevancy,
                Answerability = p.Answerability
            }).ToList(),
            GeneratedCount = result.GeneratedCount,
            FilteredCount = result.FilteredCount,
            ChunksUsed = result.ChunksUsed,
            ProcessingTimeMs = result.ProcessingTimeMs,
            Error = result.Error
        };
    }
}
