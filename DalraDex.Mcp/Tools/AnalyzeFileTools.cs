/*
 * Two result envelopes for file tools, filled once through init-only properties: one reports a
 * file's size, format support, size limits, estimated chunk count and whether it can be memorized,
 * and the other reports a Q&A generation run with its counts, timing and generated pairs. Both
 * pair a Success flag with an optional Error string.
 */
using System.Collections.Generic;
using System.Text.Json;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using DalraDex.Mcp.Status;
using DalraDex.Rag;
using DalraDex.Rag.Extensions;
using DalraDex.Rag.Services;

namespace DalraDex.Mcp.Tools;

/// <summary>
/// MCP tool result of analyze_file — pre-flight report on whether a file would be
/// accepted by memorize_file.
/// </summary>
public sealed class AnalyzeFileResult
{
    public bool Success { get; init; }
    public string? FilePath { get; init; }
    public string? FileName { get; init; }
    public string? Extension { get; init; }
    public long FileSizeBytes { get; init; }
    public double FileSizeMB { get; init; }
    public bool IsFormatSupported { get; init; }
    public bool ExceedsMaxSize { get; init; }
    public bool IsLargeFile { get; init; }
    public int MaxFileSizeMB { get; init; }
    /// <summary>
    /// Starts as an empty list, not null, so a caller can add warnings or enumerate them without a
    /// null check.
    /// </summary>
    public List<string> Warnings { get; init; } = [];
    public int EstimatedChunks { get; init; }
    public string SizeTier { get; init; } = string.Empty;
    public bool CanMemorize { get; init; }
    public string? Error { get; init; }
}

/// <summary>
/// MCP tool result for generate_qa operation.
/// </summary>
public sealed class GenerateQAResult
{
    public bool Success { get; init; }
    public string? FilePath { get; init; }
    public int GeneratedCount { get; init; }
    public int FilteredCount { get; init; }
    public int ChunksUsed { get; init; }
    public long ProcessingTimeMs { get; init; }
    /// <summary>
    /// Defaults to an empty list, so a failed or empty run still serializes an empty array.
    /// </summary>
    public List<QAResultItem> QAPairs { get; init; } = [];
    public string? Error { get; init; }
}
