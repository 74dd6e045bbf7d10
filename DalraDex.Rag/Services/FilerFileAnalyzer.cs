/*
 * Checks a file before memorization: it confirms the file exists, compares its extension with the
 * supported format set and its size with the configured warning and maximum limits, assigns a size
 * tier, and estimates how many chunks it will produce. Analyze gathers all of this into a
 * FileAnalysisResult along with readable warnings. CanMemorize depends only on format support and
 * the maximum size, so a large file gets a warning but is still allowed.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using DalraDex.Rag.Options;

namespace DalraDex.Rag.Services;

/// <summary>
/// 파일 분석 서비스. 메모리화 전 파일 검증 및 용량 분류를 수행합니다.
/// </summary>
public sealed partial class FilerFileAnalyzer
{
    private readonly FilerRagOptions _options;
    private readonly ILogger<FilerFileAnalyzer> _logger;
    private readonly SupportedFormats _supportedFormats;

    public FilerFileAnalyzer(
        IOptions<FilerRagOptions> options,
        ILogger<FilerFileAnalyzer> logger,
        SupportedFormats supportedFormats)
    {
        _options = options.Value;
        _logger = logger;
        _supportedFormats = supportedFormats;
    }

    #region LoggerMessage

    [LoggerMessage(Level = LogLevel.Debug, Message = "Analyzed file: {FilePath} (size: {SizeBytes} bytes, tier: {Tier})")]
    private static partial void LogAnalyzed(ILogger logger, string filePath, long sizeBytes, string tier);

    #endregion

    /// <summary>
    /// 파일 확장자가 지원 포맷인지 확인합니다.
    /// </summary>
    public bool IsSupportedExtension(string extension)
    {
        // Accepts an extension with or without the leading dot, so "pdf" and ".pdf" both look up
        // ".pdf". Unlike Analyze, this method does not lower-case the extension, so case matching
        // is left to the Extensions set.
        var ext = extension.StartsWith('.') ? extension : "." + extension;
        return _supportedFormats.Extensions.Contains(ext);
    }

    /// <summary>
    /// 파일을 분석하여 메모리화 가능 여부 및 용량 정보를 반환합니다.
    /// </summary>
    public FileAnalysisResult Analyze(string filePath)
    {
        var normalizedPath = PathHelper.NormalizePath(filePath);
        var fileInfo = new FileInfo(normalizedPath);

        // A missing file yields a failed result with only Error set, and every other field keeps
        // its default.
        if (!fileInfo.Exists)
        {
            return new FileAnalysisResult
            {
                Success = false,
                Error = $"File not found: {normalizedPath}",
            };
        }

        // Lower-casing here lets EstimateChunkCount's switch match lowercase literals only.
        var ext = fileInfo.Extension.ToLowerInvariant();
        var sizeBytes = fileInfo.Length;
        var sizeMB = sizeBytes / (1024.0 * 1024.0);

        // The cast to long comes before the multiplications so that large limits do not overflow
        // int: 4096 MB is 4,294,967,296 bytes, which is above int's maximum.
        var maxSizeBytes = (long)_options.MaxFileSizeMB * 1024 * 1024;
        var warnSizeBytes = (long)_options.LargeFile.WarnFileSizeMB * 1024 * 1024;

        var isFormatSupported = _supportedFormats.Extensions.Contains(ext);
        var exceedsMaxSize = sizeBytes > maxSizeBytes;
        var isLargeFile = sizeBytes > warnSizeBytes;
        var sizeTier = ClassifyFileSizeTier(sizeBytes, warnSizeBytes, maxSizeBytes);

        var warnings = new List<string>();
        if (!isFormatSupported)
        {
            warnings.Add($"File extension '{ext}' is not in the supported format list. Memorization may fail.");
        }
        // The else-if keeps a file that is over the maximum from also getting the large-file
        // warning.
        if (exceedsMaxSize)
        {
            warnings.Add($"File exceeds maximum size limit of {_options.MaxFileSizeMB} MB. Memorization will be rejected.");
        }
        else if (isLargeFile)
        {
            warnings.Add($"File is large ({sizeMB:F1} MB). Processing may take significant time and memory.");
        }

        var estimatedChunks = EstimateChunkCount(sizeBytes, ext);

        LogAnalyzed(_logger, normalizedPath, sizeBytes, sizeTier);

        return new FileAnalysisResult
        {
            Success = true,
            FilePath = normalizedPath,
            FileName = fileInfo.Name,
            Extension = ext,
            FileSizeBytes = sizeBytes,
            FileSizeMB = Math.Round(sizeMB, 2),
            IsFormatSupported = isFormatSupported,
            ExceedsMaxSize = exceedsMaxSize,
            IsLargeFile = isLargeFile,
            SizeTier = sizeTier,
            MaxFileSizeMB = _options.MaxFileSizeMB,
            WarnFileSizeMB = _options.LargeFile.WarnFileSizeMB,
            EstimatedChunks = estimatedChunks,
            Warnings = warnings,
            CanMemorize = isFormatSupported && !exceedsMaxSize,
        };
    }

    /// <summary>
    /// Tiers are checked from the largest down with strict comparisons, so a file of exactly 10 MB
    /// is still Small. With warn at 50 MB and max at 100 MB, 30 MB is Medium, 60 MB is Large and
    /// 120 MB is Rejected; if warn is below 10 MB, Medium cannot occur.
    /// </summary>
    private static string ClassifyFileSizeTier(long fileSizeBytes, long warnSizeBytes, long maxSizeBytes)
        => fileSizeBytes > maxSizeBytes ? "Rejected"
            : fileSizeBytes > warnSizeBytes ? "Large"
            : fileSizeBytes > 10 * 1024 * 1024 ? "Medium"
            : "Small";

    /// <summary>
    /// 파일 확장자와 크기로 예상 청크 수를 추정한다.
    /// </summary>
    private int EstimateChunkCount(long fileSizeBytes, string extension)
    {
        // 포맷별 청크 하나에 해당하는 원본 파일 바이트 수 (MaxChunkSize 1024 기준)
        var bytesPerChunk = extension switch
        {
            ".txt" or ".csv" or ".md" or ".markdown" => 4096,
            ".htm" or ".html" or ".xml" or ".json" => 5120,
            ".pdf" => 8192,
            ".docx" or ".pptx" or ".xlsx" => 10240,
            ".hwp" or ".hwpx" => 10240,
            _ => 8192,
        };

        // The per-format byte count is scaled by MaxChunkSize relative to 1024. For example, a PDF
        // with MaxChunkSize 512 gives 8192 × 0.5 = 4096 bytes per chunk, so a 1 MB PDF estimates
        // 1,048,576 / 4096 = 256 chunks.
        var chunkSizeBytes = (int)(bytesPerChunk * ((double)_options.Chunking.MaxChunkSize / 1024));
        // A zero or negative MaxChunkSize, or one small enough to truncate the product to zero,
        // falls back to the unscaled format value so the division below never divides by zero.
        if (chunkSizeBytes <= 0)
        {
            chunkSizeBytes = bytesPerChunk;
        }

        // Rounded up, and at least 1 even for an empty file.
        return Math.Max(1, (int)Math.Ceiling((double)fileSizeBytes / chunkSizeBytes));
    }
}

/// <summary>
/// 파일 분석 결과
/// </summary>
public sealed class FileAnalysisResult
{
    /// <summary>
    /// False only when the file was not found, in which case Error is the only meaningful field.
    /// </summary>
    public bool Success { get; init; }
    public string? FilePath { get; init; }
    public string? FileName { get; init; }
    public string? Extension { get; init; }
    public long FileSizeBytes { get; init; }
    /// <summary>
    /// Rounded to two decimals, while the large-file warning prints the unrounded value to one
    /// decimal.
    /// </summary>
    public double FileSizeMB { get; init; }
    public bool IsFormatSupported { get; init; }
    public bool ExceedsMaxSize { get; init; }
    public bool IsLargeFile { get; init; }
    public int MaxFileSizeMB { get; init; }
    public int WarnFileSizeMB { get; init; }
    public int EstimatedChunks { get; init; }
    public List<string> Warnings { get; init; } = [];

    /// <summary>File size classification: Small (&lt;10MB), Medium (10MB-warnSize), Large (&gt;warnSize), Rejected (&gt;maxFileSizeMB)</summary>
    public string SizeTier { get; init; } = string.Empty;

    public bool CanMemorize { get; init; }
    public string? Error { get; init; }
}
