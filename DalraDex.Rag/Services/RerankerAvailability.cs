/*
 * Tells whether the reranker can be used without a download, and caches the answer under a lock.
 * The probe returns false for provider "none" and the Enabled flag for any provider other than
 * "local". For "local", it asks ModelLifecycle for the model's status and returns true only when
 * the model is Downloaded. Errors give false. Refresh clears only a cached false, so a true answer
 * lasts for the object's lifetime.
 */
using DalraDex.Rag.Options;
using LMSupply.Lifecycle;
using Microsoft.Extensions.Logging;

namespace DalraDex.Rag.Services;

/// <summary>
/// Whether the reranker may load without a download — the probe is on
/// disk, remembered, never taken per call, and asks no question
/// (unlike <see cref="ModelDownloadAvailability"/>, which asks the
/// person before a download).
/// </summary>
public sealed partial class RerankerAvailability : IRerankerAvailability
{
    private readonly FilerRerankerOptions _options;
    private readonly ModelLifecycle? _lifecycle;
    private readonly ILogger<RerankerAvailability>? _logger;
    /// <summary>
    /// Null means not yet probed; otherwise it holds the cached answer.
    /// </summary>
    private bool? _ready;
    private readonly object _gate = new();

    public RerankerAvailability(
        FilerRerankerOptions options,
        ModelLifecycle? lifecycle = null,
        ILogger<RerankerAvailability>? logger = null)
    {
        _options = options;
        _lifecycle = lifecycle;
        _logger = logger;
    }

    public bool ReadyWithoutDownload
    {
        get
        {
            lock (_gate)
            {
                // The first read probes and stores the result; later reads return it. Because the
                // probe runs inside the lock, concurrent readers wait for that single probe.
                return _ready ?? (_ready = Probe()).Value;
            }
        }
    }

    public void Refresh()
    {
        lock (_gate)
        {
            // A cached true is kept; a false is reset so the next read probes again, for example
            // after an install.
            if (_ready != true)
            {
                _ready = null;
            }
        }
    }

    private bool Probe()
    {
        if (string.Equals(_options.Provider, "none", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Hosted providers skip the disk check and follow the Enabled setting.
        if (!string.Equals(_options.Provider, "local", StringComparison.OrdinalIgnoreCase))
        {
            return _options.Enabled;
        }

        try
        {
            // A missing lifecycle throws into the catch below, which yields false.
            var lifecycle = _lifecycle
                ?? throw new System.InvalidOperationException("No model lifecycle was given for a local reranker.");
            // Blocks on the async status call while _gate is held.
            var status = lifecycle.GetStatusAsync("reranker", _options.Model).GetAwaiter().GetResult();
            var present = status.State == ModelState.Downloaded;

            if (!present && _logger is not null)
            {
                LogNotDownloaded(_logger, _options.Model);
            }

            return present;
        }
        catch (Exception ex)
        {
            if (_logger is not null)
            {
                LogProbeFailed(_logger, ex, _options.Model);
            }

            // This false is cached like any other answer and stays until Refresh is called.
            return false;
        }
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Reranker model '{Model}' is not on disk; search results will carry no relevance verdict until it is installed")]
    private static partial void LogNotDownloaded(ILogger logger, string? model);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Could not determine whether reranker model '{Model}' is on disk; treating it as unavailable")]
    private static partial void LogProbeFailed(ILogger logger, Exception ex, string? model);
}
