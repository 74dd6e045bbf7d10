/*
 * Runs statistical analysis on a caller-supplied data file and returns the results as JSON text.
 * AnalyzeDataFile checks the path in a fixed order: denylist, existence, extension, then the
 * configured size cap. It then turns the target column and section list into AnalysisOptions
 * through BuildAnalysisOptions and hands the file to DataLensEngine.Analyze. Failed checks,
 * unknown section names and analysis failures come back as text starting with "Error" instead of
 * as exceptions. Cancellation is the exception that still propagates.
 */
using System.ComponentModel;
using System.Text.Json;
using DataLens;
using DalraDex.Agent.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DalraDex.Agent.Tools;

public sealed partial class DataAnalysisTools
{
    /// <summary>
    /// Path.GetExtension keeps the leading dot, so the entries carry it too. The ignore-case
    /// comparer lets "data.CSV" pass. Only the name is checked here, not the file contents.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".csv", ".tsv", ".json", ".xlsx", ".xls",
    };

    /// <summary>
    /// Read once from IOptions in the constructor. MaxFileSizeBytes is the only setting this class
    /// uses.
    /// </summary>
    private readonly FilerDataAnalysisOptions _options;
    private readonly ILogger<DataAnalysisTools> _logger;

    public DataAnalysisTools(IOptions<FilerDataAnalysisOptions> options, ILogger<DataAnalysisTools> logger)
    {
        _options = options.Value;
        _logger = logger;
    }

    [Description("Run statistical analysis on a structured data file (CSV, TSV, JSON, or Excel) and return computed results as JSON: row/column profiling, descriptive statistics (mean/std/skewness/kurtosis), Pearson correlation, clustering (K-Means/DBSCAN/HDBSCAN), outlier detection (Isolation Forest/LOF/Mahalanobis), feature importance, PCA, and changepoint detection. Unlike reading raw rows, these are exact computed values, not estimates — use this before making any numeric claim (correlation, outlier count, cluster sizes) about a dataset. Set targetColumn to enable regression and feature-importance analysis against that column. Set sections to a comma-separated subset (Profile, Descriptive, Correlation, Regression, Clusters, Outliers, Distribution, Features, Pca, Changepoints) to limit output size; omit for all sections.")]
    public async Task<string> AnalyzeDataFile(
        [Description("Absolute or relative path to the data file")] string path,
        [Description("Optional target column for regression and feature-importance analysis")] string? targetColumn = null,
        [Description("Optional comma-separated section names to limit output; omit for all sections")] string? sections = null,
        CancellationToken cancellationToken = default)
    {
        // Runs before any filesystem access. Every later check uses the normalized fullPath, while
        // the error messages repeat the caller's original path.
        var refusal = DenylistedPath.Refusal(path, out var fullPath);
        if (refusal is not null)
        {
            return refusal;
        }

        if (!File.Exists(fullPath))
        {
            return $"Error: File not found: {path}";
        }

        var ext = Path.GetExtension(fullPath);
        if (!SupportedExtensions.Contains(ext))
        {
            return $@"Error: Unsupported format '{ext}'. Supported: .csv, .tsv, .json, .xlsx, .xls";
        }

        var fileInfo = new FileInfo(fullPath);
        // A file exactly MaxFileSizeBytes long is still accepted, because only a strictly larger
        // length is refused.
        if (fileInfo.Length > _options.MaxFileSizeBytes)
        {
            return $"Error: File too large ({fileInfo.Length:N0} bytes). Max: {_options.MaxFileSizeBytes:N0} bytes.";
        }

        AnalysisOptions analysisOptions;
        try
        {
            // BuildAnalysisOptions throws ArgumentException for an unknown section name, and the
            // catch below turns it into error text.
            analysisOptions = BuildAnalysisOptions(targetColumn, sections);
        }
        catch (ArgumentException ex)
        {
            return $"Error: {ex.Message}";
        }

        try
        {
            var result = await DataLensEngine.Analyze(fullPath, analysisOptions, cancellationToken)
                .ConfigureAwait(false);
            return result.ToJson();
        }
        catch (OperationCanceledException)
        {
            // This catch sits before the general one, so cancellation reaches the caller instead
            // of being swallowed and reported as an analysis error.
            throw;
        }
        catch (Exception ex)
        {
            // The full path is logged at warning level, but only the exception message goes back
            // to the caller.
            LogAnalysisFailed(ex, fullPath);
            return $"Error analyzing data file: {ex.Message}";
        }
    }

    private static AnalysisOptions BuildAnalysisOptions(string? targetColumn, string? sections)
    {
        var options = new AnalysisOptions { TargetColumn = targetColumn };

        if (string.IsNullOrWhiteSpace(sections))
        {
            return options;
        }

        // Explicit section selection: start with everything disabled, enable only what was requested.
        options.IncludeProfiling = false;
        options.IncludeDescriptive = false;
        options.IncludeCorrelation = false;
        options.IncludeRegression = false;
        options.IncludeClustering = false;
        options.IncludeOutliers = false;
        options.IncludeDistribution = false;
        options.IncludeFeatures = false;
        options.IncludePca = false;
        options.IncludeChangepoints = false;

        // Entries are trimmed and empty ones dropped, so "Profile, ,pca" enables Profile and Pca,
        // and repeated names do no harm. A string of only commas passes the blank check but yields
        // no names, so every section stays disabled.
        foreach (var name in sections.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (!Enum.TryParse<Section>(name, ignoreCase: true, out var section))
            {
                // One bad name rejects the whole list, including any valid names parsed before it.
                throw new ArgumentException(
                    $"Unknown section '{name}'. Valid sections: Profile, Descriptive, Correlation, Regression, Clusters, Outliers, Distribution, Features, Pca, Changepoints.");
            }

            // The public names do not always match the option names: Profile sets IncludeProfiling
            // and Clusters sets IncludeClustering.
            switch (section)
            {
                case Section.Profile: options.IncludeProfiling = true; break;
                case Section.Descriptive: options.IncludeDescriptive = true; break;
                case Section.Correlation: options.IncludeCorrelation = true; break;
                case Section.Regression: options.IncludeRegression = true; break;
                case Section.Clusters: options.IncludeClustering = true; break;
                case Section.Outliers: options.IncludeOutliers = true; break;
                case Section.Distribution: options.IncludeDistribution = true; break;
                case Section.Features: options.IncludeFeatures = true; break;
                case Section.Pca: options.IncludePca = true; break;
                case Section.Changepoints: options.IncludeChangepoints = true; break;
            }
        }

        return options;
    }

    /// <summary>
    /// The logging body is source-generated, which is why the class and this method are partial.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to analyze data file: {Path}")]
    private partial void LogAnalysisFailed(Exception ex, string path);
}
