using DalraDex.Rag.Media;
using DalraDex.Rag.Options;
using LMSupply.Lifecycle;
using LMSupply.Reranker;
using Microsoft.Extensions.Logging;

namespace DalraDex.Rag.Services;

/// <summary>
/// Installs the configured reranker — the twin of <c>TranscriberInstaller</c>.
/// </summary>
public sealed partial class RerankerInstaller
{
    internal Func<string, RerankerOptions, CancellationToken, Task<long>> DownloadSizeQuery { get; init; }
        = LocalReranker.GetDownloadSizeBytesAsync;

    internal TimeProvider Clock { get; init; } = TimeProvider.System;

    internal TimeSpan QuestionTimeout { get; init; } = DownloadQuestions.DefaultTimeout;

    private readonly RememberedDownloadSizes _sizes = new();
    private readonly FilerRerankerOptions _options;
    private readonly IRerankerAvailability _availability;
    private readonly ILogger<RerankerInstaller> _logger;
    private readonly Func<string, CancellationToken, Task> _load;
    private Task? _running;
    private string? _lastError;
    private readonly object _gate = new();

    public RerankerInstaller(
        FilerRerankerOptions options,
        IRerankerAvailability availability,
        ILogger<RerankerInstaller> logger,
        ModelLifecycle? lifecycle = null,
        Func<string, CancellationToken, Task>? load = null)
    {
        _options = options;
        _availability = availability;
        _logger = logger;
        _load = load
            ?? ((model, ct) => DownloadThenWarmAsync(
                lifecycle ?? throw new System.InvalidOperationException("No model lifecycle was given for the reranker install."),
                model,
                ct));
    }

    /// <summary>
    /// Ensures the weights are on disk, THEN warms them — because a reranker
    /// warmed without its bytes downloads them without ever consulting
    /// <see cref="ModelDownloadAvailability"/>, and warming is the documented
    /// effect of "downloading".
    /// </summary>
    private static async Task DownloadThenWarmAsync(ModelLifecycle lifecycle, string model, CancellationToken ct)
    {
        await ConsentedModelDownload.RunAsync(
            lifecycle,
            "reranker",
            model,
            _ => { },
            ct).ConfigureAwait(false);

        await Task.Run(() => LocalModelCache.GetReranker(model), ct).ConfigureAwait(false);
    }

    /// <summary>The configured reranker model — the identity the dialog names.</summary>
    public string Model => _options.Model;

    /// <summary>
    /// What the install dialog tells the person — the exact weight files with
    /// sizes, the licence, and how much is on disk — sourced from LMSupply, the
    /// single owner of model metadata.
    /// </summary>
    public async Task<ModelDownloadDescription> DescribeAsync(CancellationToken cancellationToken)
    {
        var model = _options.Model;
        var (name, license) = NameAndLicence(
            model,
            ex => LogNameUnavailable(_logger, model, ex));

        if (State == MediaRuntimeState.Installed)
        {
            return new ModelDownloadDescription(name, license, DownloadBytes: null);
        }

        var size = await _sizes.AskAsync(
                model,
                ct => DownloadSizeQuery(model, new RerankerOptions(), ct),
                Clock,
                QuestionTimeout,
                ex => LogDescribeUnavailable(_logger, model, ex),
                cancellationToken)
            .ConfigureAwait(false);

        return new ModelDownloadDescription(name, license, size);
    }

    /// <summary>
    /// LMSupply describes the model — its formats, its licence and the space
    /// its files take. What it cannot yet describe (an id nobody registered yet)
    /// costs the dialog two lines, never the download, so that gap is logged
    /// rather than swallowed.
    /// </summary>
    internal static (string? Name, string? License) NameAndLicence(string model, Action<Exception> unavailable)
    {
        try
        {
            var description = LocalReranker.Describe(model);
            return (description.DisplayName, description.License);
        }
        catch (Exception ex) when (ex is ArgumentException
            or System.InvalidOperationException
            or System.IO.IOException)
        {
            unavailable(ex);
            return (null, null);
        }
    }

    /// <summary>Hosted providers need no installation.</summary>
    public bool IsLocal => string.Equals(_options.Provider, "local", StringComparison.OrdinalIgnoreCase);

    public MediaRuntimeState State
    {
        get
        {
            lock (_gate)
            {
                if (_running is not null && !_running.IsCompleted)
                {
                    return MediaRuntimeState.Downloading;
                }

                if (_availability.ReadyWithoutDownload)
                {
                    return MediaRuntimeState.Installed;
                }

                return _lastError is null ? MediaRuntimeState.NotInstalled : MediaRuntimeState.Failed;
            }
        }
    }

    public string? LastError
    {
        get
        {
            lock (_gate)
            {
                return _lastError;
            }
        }
    }

    /// <summary>Starts the download. Idempotent while one runs.</summary>
    public Task StartInstall()
    {
        lock (_gate)
        {
            if (_running is not null && !_running.IsCompleted)
            {
                return _running;
            }

            _lastError = null;
            _running = RunAsync();
            return _running;
        }
    }

    private async Task RunAsync()
    {
        await Task.Yield();
        LogInstallStarted(_logger, _options.Model);

        try
        {
            await _load(_options.Model, CancellationToken.None);
            _availability.Refresh();
            LogInstallCompleted(_logger, _options.Model, _availability.ReadyWithoutDownload);
        }
        catch (Exception ex)
        {
            lock (_gate)
            {
                _lastError = ex.Message;
            }

            _availability.Refresh();
            LogInstallFailed(_logger, ex, _options.Model);
        }
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Reranker install started ({Model}) — the person approved the download")]
    private static partial void LogInstallStarted(ILogger logger, string model);

    [LoggerMessage(Level = LogLevel.Information, Message = "Reranker install finished ({Model}); ready without download: {Ready}")]
    private static partial void LogInstallCompleted(ILogger logger, string model, bool ready);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The reranker download size for '{Model}' could not be read; the install dialog leaves it out")]
    private static partial void LogDescribeUnavailable(ILogger logger, string model, Exception ex);

    [LoggerMessage(Level = LogLevel.Warning, Message = "LMSupply could not describe the reranker '{Model}'; the install dialog leaves its name and licence out")]
    private static partial void LogNameUnavailable(ILogger logger, string model, Exception ex);

    [LoggerMessage(Level = LogLevel.Error, Message = "Reranker install failed ({Model})")]
    private static partial void LogInstallFailed(ILogger logger, Exception ex, string model);
}
