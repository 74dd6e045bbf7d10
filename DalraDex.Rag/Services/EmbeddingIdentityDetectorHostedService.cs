using FluxIndex.Core.Application.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DalraDex.Rag.Services;

/// <summary>
/// Startup-time evaluator for embedding-identity drift.
///
/// Runs once at host start (via
/// <see cref="IHostedService.StartAsync"/>), reads the live embedder's
/// identity and evaluates the configured <see cref="EmbeddingIdentityDetector"/>.
///
/// Never throws. A detector error is caught and logged at Warning level —
/// the host MUST NOT crash because of an identity-detection failure.
/// </summary>
internal sealed partial class EmbeddingIdentityDetectorHostedService : IHostedService
{
    private readonly IServiceProvider _sp;
    private readonly ILogger<EmbeddingIdentityDetectorHostedService> _logger;

    public EmbeddingIdentityDetectorHostedService(
        IServiceProvider sp,
        ILogger<EmbeddingIdentityDetectorHostedService> logger)
    {
        _sp = sp;
        _logger = logger;
    }

    /// <summary>
    /// The evaluation is awaited inline, so host startup waits for it. A cancelled startup token
    /// surfaces as an exception and is logged like any other failure.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // IEmbeddingService may not be registered in the test harnesses —
        // treat absence as "nothing to detect against" and exit cleanly so
        // it cannot break anything in those scenarios.
        try
        {
            // The embedder comes from the root provider; only the detector is resolved in the
            // scope.
            var embedderRaw = _sp.GetService<IEmbeddingService>();
            if (embedderRaw is null)
                return;

            // Resolve detector inside a scope so transient/scoped dependencies
            // are released deterministically at the end of the evaluation.
            using var scope = _sp.CreateScope();
            var detector = scope.ServiceProvider.GetService<EmbeddingIdentityDetector>();
            // A missing detector also returns without any log line.
            if (detector is null) return;

            await detector.EvaluateAsync(embedderRaw.GetIdentity(), cancellationToken);
        }
        catch (Exception ex)
        {
            // Safety: never crash host startup on an identity-detection
            // failure. The operator sees the Warning log line for visibility.
            LogDetectionFailed(_logger, ex);
        }
    }

    /// <summary>
    /// Nothing to stop: all the work finishes inside StartAsync.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
        => Task.CompletedTask;

    [LoggerMessage(Level = LogLevel.Warning, Message =
        "Embedding-identity detection failed at startup; drift state left as no-drift. Host startup continues.")]
    private static partial void LogDetectionFailed(ILogger logger, Exception ex);
}
