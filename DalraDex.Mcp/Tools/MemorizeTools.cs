using System;
using System.Collections.Generic;
using System.Text.Json;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using DalraDex.Rag;
using DalraDex.Rag.Services;
using DalraDex.Security;

namespace DalraDex.Mcp.Tools;

/// <summary>
/// MCP tool result for memorize_file operation.
/// </summary>
public sealed class MemorizeFileResult
{
    public bool Success { get; init; }
    /// <summary>
    /// Every member is init-only, so a result is fixed once built. Unset strings remain null.
    /// </summary>
    public string? FilePath { get; init; }
    public string? EntryHash { get; init; }
    public long FileSizeBytes { get; init; }
    public string? Message { get; init; }
    /// <summary>
    /// Populated when the memorize succeeded but something still needs the
    /// caller's attention. Absent otherwise.
    /// </summary>
    public string? Warning { get; init; }
    /// <summary>
    /// Populated when Success is false - the caller gets the concrete reason
    /// instead of a generic "ERROR_EXECUTING_TOOL".
    /// </summary>
    public string? Error { get; init; }
    /// <summary>
    /// Which step refused it, so a caller can tell the failure kinds apart
    /// without string-matching the error.
    /// </summary>
    public string? Stage { get; init; }
    /// <summary>
    /// Stable identifier callers branch on - for example
    /// "unsupported_extension" - for refusals where <see cref="Stage"/> alone
    /// is too coarse. Absent when nothing else refused.
    /// </summary>
    public string? Code { get; init; }
}

/// <summary>
/// MCP tool result for unmemorize_file operation.
/// </summary>
public sealed class UnmemorizeFileResult
{
    public bool Success { get; init; }
    public string? FilePath { get; init; }
    public string? Message { get; init; }
}

/// <summary>
/// MCP tool result for list_memorized operation.
/// </summary>
public sealed class ListMemorizedResult
{
    public bool Success { get; init; }
    public int Count { get; init; }
    /// <summary>
    /// Files starts empty, so a vault with nothing memorized returns [] rather than null. Count is
    /// set separately and is not derived from Files.
    /// </summary>
    public List<MemorizedFileInfo> Files { get; init; } = [];
}

/// <summary>
/// MCP tool result for memorize_directory operation.
/// </summary>
public sealed class MemorizeDirectoryResult
{
    public bool Success { get; init; }
    public string? DirectoryPath { get; init; }
    public int TotalFilesScanned { get; init; }
    public int SupportedFilesFound { get; init; }
    /// <summary>
    /// These counts are independent values. Nothing in this type keeps them consistent with Items
    /// or with each other.
    /// </summary>
    public int MemorizedCount { get; init; }
    public int SkippedCount { get; init; }
    public int FailedCount { get; init; }
    /// <summary>
    /// Items defaults to an empty list, so a refused directory still returns [] alongside Error.
    /// </summary>
    public List<DirectoryMemorizeItem> Items { get; init; } = [];
    /// <summary>
    /// Populated when Success is false - the caller gets the concrete reason
    /// instead of a generic "ERROR_EXECUTING_TOOL".
    /// </summary>
    public string? Error { get; init; }
}

/// <summary>
/// MCP tool result for a single file in a memorize_files batch.
/// </summary>
public sealed class MemorizeFilesItem
{
    public string FilePath { get; init; } = string.Empty;
    /// <summary>
    /// Success=false with Code set means the file was refused. With only Error set, it failed.
    /// </summary>
    public bool Success { get; init; }
    public string? EntryHash { get; init; }
    public long FileSizeBytes { get; init; }
    public string? Error { get; init; }
    /// <summary>Stable refusal identifier, present when this file was refused rather than failed - see <see cref="MemorizeFileResult.Code"/>.</summary>
    public string? Code { get; init; }
}

/// <summary>
/// Result of <c>sync_check</c> covering several files: one result per
/// file rather than a single scalar outcome.
/// </summary>
public sealed class SyncCheckListResult
{
    public bool Success { get; init; }
    /// <summary>
    /// Results defaults to an empty list, so a result built without entries serializes [] rather
    /// than null.
    /// </summary>
    public List<SyncCheckResult> Results { get; init; } = [];
}

/// <summary>
/// MCP tool result for vault_stats operation.
/// </summary>
public sealed class VaultStatsResult
{
    public bool Success { get; init; }
    /// <summary>
    /// Each of these numbers is set independently. FileCount is not computed from TotalChunks.
    /// </summary>
    public int FileCount { get; init; }
    public int TotalChunks { get; init; }
    public long VectorSizeBytes { get; init; }
    public int Dimension { get; init; }
    /// <summary>
    /// Indexed entries whose source document could not be read at all.
    /// </summary>
    public int UnreadableCount { get; init; }
}

/// <summary>
/// MCP tool result for file_info operation.
/// </summary>
public sealed class FileInfoResult
{
    public bool Success { get; init; }
    public string? FilePath { get; init; }
    public string? FileName { get; init; }
    public string? Stage { get; init; }
    public string? SyncStatus { get; init; }
    public int ChunkCount { get; init; }
    public string? FilepathHash { get; init; }
    /// <summary>
    /// Null when no modification time was set, rather than a default timestamp.
    /// </summary>
    public DateTimeOffset? LastModified { get; init; }
    public string? Error { get; init; }
}

/// <summary>
/// Result of memorize_webpage tool operation.
/// </summary>
public sealed class MemorizeWebPageResult
{
    public bool Success { get; init; }
    public string? SourceUrl { get; init; }
    public string? EntryHash { get; init; }
    /// <summary>
    /// Zero unless set, like the other numeric members of these results.
    /// </summary>
    public long FileSizeBytes { get; init; }
    public string? Message { get; init; }
    public string? Error { get; init; }
}
