using DalraDex.Rag.Media;
using DalraDex.Rag.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;

namespace DalraDex.Mcp.Endpoints;

/// <summary>Local media tooling state: ffmpeg, the whisper model, the local vision runtime and the
/// local reranker. Drives the backoffice Media page (request/install cards) and the agent's install
/// gating.</summary>
public static class MediaRuntimeEndpoints
{
    public static void MapMediaRuntimeEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/api/media");

        // `speakerLabels` reports whether the speaker model is already cached.
        group.MapGet("/runtime", async (
            FfmpegProvisioner ffmpeg,
            TranscriptionService whisper,
            [FromServices] ILocalVisionRuntime vision,
            IOptions<MediaRuntimeOptions> options,
            MediaInstallRequests installRequests,
            IServiceProvider services,
            CancellationToken ct) =>
        {
            // Optional service: null when no reranker is registered, which is then treated like a
            // remote one.
            var reranker = services.GetService<RerankerInstaller>();
            // Read once, so the whisper card and fullyInstalled agree within one response.
            var speakerLabels = await whisper.IsSpeakerModelCachedAsync(ct);

            // Probe the model URL for its real size. Only worth it while the download is
            // outstanding — once cached the card is Installed and this is simply absent.
            var modelBytes = whisper.State == MediaRuntimeState.Installed
                ? null as long?
                : await whisper.ModelDownloadBytesAsync(ct);

            // Both descriptions are fetched on every poll, whatever state the vision runtime is
            // in.
            var captioner = await vision.DescribeCaptionerAsync(ct);
            var ocrModel = await vision.DescribeOcrAsync(ct);

            // Only a local reranker is described — null otherwise.
            ModelDownloadDescription? rerankerModel = null;
            // This pattern is false for both a missing installer and a remote reranker, so
            // rerankerModel stays null for both.
            if (reranker is { IsLocal: true })
            {
                rerankerModel = await reranker.DescribeAsync(ct);
            }

            var runtime = new
            {
                ffmpeg = new { state = ToCamel(ffmpeg.State), downloadProgressPercent = ffmpeg.DownloadProgressPercent, lastError = ffmpeg.LastError, version = options.Value.FfmpegVersion },
                whisper = new
                {
                    state = ToCamel(whisper.State),
                    downloadProgressPercent = whisper.DownloadProgressPercent,
                    lastError = whisper.LastError,
                    model = options.Value.WhisperModel,
                    modelBytes,
                    speakerLabels,
                    // Separate download; the Media page lists it in the one whisper card.
                    speakerModelBytes = TranscriptionService.SpeakerModelDownloadBytes,
                },
                vision = new
                {
                    state = ToCamel(vision.State),
                    downloadProgressPercent = vision.DownloadProgressPercent,
                    lastError = vision.LastError,
                    ocrLanguage = vision.OcrLanguage,
                    ocrLanguageSource = ToCamel(vision.OcrLanguageSource),
                    supportedOcrLanguages = vision.SupportedOcrLanguages,
                    model = options.Value.VisionCaptionerModel,
                    captionerModel = new { displayName = captioner.DisplayName, repoId = captioner.RepoId, license = captioner.License, downloadBytes = captioner.DownloadBytes },
                    ocrModel = new { displayName = ocrModel.DisplayName, license = ocrModel.License, downloadBytes = ocrModel.DownloadBytes },
                },
                // ffmpeg and whisper are one install: the answerer remote-controls them as a unit
                // (`install_media_runtime`), so the dashboard must not show a half-baked mix.
                fullyInstalled = IsFullyInstalled(ffmpeg.State, whisper.State, speakerLabels),
                reranker = reranker is { IsLocal: true }
                    ? new
                    {
                        state = ToCamel(reranker.State),
                        lastError = reranker.LastError,
                        model = reranker.Model,
                        modelDownload = new { displayName = rerankerModel?.DisplayName, license = rerankerModel?.License, downloadBytes = rerankerModel?.DownloadBytes },
                    }
                    : null,
                // The agent's `install_media_runtime` request, while it is still pending.
                pendingAgentInstall = installRequests.Pending is { } pending
                    ? new { tool = pending.Tool, requestedAt = pending.RequestedAt }
                    : null,
            };
            return Results.Ok(runtime);
        });

        // The agent's ask ledger ends with its user. Idempotent: called when an install it was prompted
        // with settles, and again when the chat moves on to another thread and abandons a stale ask.
        group.MapDelete("/runtime/pending-install", (MediaInstallRequests installRequests) =>
        {
            installRequests.Clear();
            return Results.NoContent();
        });

        group.MapPut("/runtime/vision/language", async (
            [FromServices] ILocalVisionRuntime vision,
            OcrLanguageRequest request,
            CancellationToken cancellationToken) =>
        {
            try
            {
                // An ArgumentException from here becomes a 400 that lists the supported languages,
                // so the client can offer a valid choice.
                await vision.SetOcrLanguageAsync(request.Language, cancellationToken);
                return Results.Ok(new
                {
                    ocrLanguage = vision.OcrLanguage,
                    ocrLanguageSource = ToCamel(vision.OcrLanguageSource),
                    supportedOcrLanguages = vision.SupportedOcrLanguages,
                });
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new
                {
                    error = ex.Message,
                    supportedOcrLanguages = vision.SupportedOcrLanguages,
                });
            }
        });

        // Install the local vision runtime (captioner + OCR). Fire-and-forget like the ffmpeg install:
        // the card polls /runtime while it downloads.
        group.MapPost("/runtime/vision/install", ([FromServices] ILocalVisionRuntime vision, ILoggerFactory loggerFactory) =>
        {
            var log = loggerFactory.CreateLogger("DalraDex.Media.Install");
            // Not tied to the request's token, so the install outlives the 202. Failures only
            // reach the log, since nothing awaits this task.
            _ = Task.Run(async () =>
            {
                try { await vision.EnsureLoadedAsync(CancellationToken.None); }
                catch (Exception ex) { log.LogError(ex, "Local vision runtime install failed"); }
            });
            // 202 points at the status resource the card polls, not at a result.
            return Results.Accepted("/api/media/runtime");
        });

        // The reranker sibling of /runtime/install below. Only exists for a local reranker; on a
        // remote one there is nothing to install.
        group.MapPost("/runtime/reranker/install", (IServiceProvider services) =>
        {
            var reranker = services.GetService<RerankerInstaller>();
            // Covers both an unregistered installer and a remote reranker; each answers 409.
            if (reranker is not { IsLocal: true })
            {
                return Results.Conflict(new
                {
                    error = "This profile uses a remote reranker — there is nothing to install.",
                });
            }
            // Not awaited here. Progress and failure surface through the reranker state on
            // /runtime.
            reranker.StartInstall();
            return Results.Accepted("/api/media/runtime");
        });

        group.MapPost("/runtime/install", (
            FfmpegProvisioner ffmpeg,
            TranscriptionService whisper,
            MediaInstallRequests installRequests,
            ILoggerFactory loggerFactory) =>
        {
            // A user-initiated install answers any pending agent request, so the ledger ends too.
            installRequests.Clear();
            // Fire-and-forget: the download is far too long for an HTTP round trip — the Media page
            // polls /runtime for progress + terminal state. The whisper model follows once ffmpeg is
            // installed.
            var log = loggerFactory.CreateLogger("DalraDex.Media.Install");
            _ = Task.Run(async () =>
            {
                try
                {
                    // whisper installs only when ffmpeg reports success. A false result leaves
                    // whisper untouched and logs nothing.
                    if (await ffmpeg.InstallAsync(CancellationToken.None))
                    {
                        await whisper.InstallAsync(CancellationToken.None);
                    }
                }
                catch (Exception ex)
                {
                    log.LogError(ex, "Media runtime install failed");
                }
            });
            return Results.Accepted("/api/media/runtime");
        });
    }

    /// <summary>Single source of truth for "media tooling complete" (the remote-control contract
    /// field <c>media.runtime.fullyInstalled</c>). The speaker model is a separate download, so it
    /// must be installed before media is reported fully installed.</summary>
    internal static bool IsFullyInstalled(MediaRuntimeState ffmpeg, MediaRuntimeState whisper, bool speakerLabels) =>
        ffmpeg == MediaRuntimeState.Installed && whisper == MediaRuntimeState.Installed && speakerLabels;

    // camelCase wire values, written out by hand.
    internal static string ToCamel(MediaRuntimeOptions.OcrLanguageSource source) => source switch
    {
        MediaRuntimeOptions.OcrLanguageSource.User => "user",
        MediaRuntimeOptions.OcrLanguageSource.Locale => "locale",
        _ => "fallback",
    };

    /// <summary>
    /// Any state not listed maps to "unknown" rather than throwing.
    /// </summary>
    internal static string ToCamel(MediaRuntimeState state) => state switch
    {
        MediaRuntimeState.NotInstalled => "notInstalled",
        MediaRuntimeState.Downloading => "downloading",
        MediaRuntimeState.Installed => "installed",
        MediaRuntimeState.Failed => "failed",
        _ => "unknown",
    };

    public sealed record OcrLanguageRequest(string Language);
}

/// <summary>Readiness for the transcription worker: normally idle (starts on the first transcription)
/// and not a health liability, but a worker stuck in Failed means transcriptions there are dead — and
/// nothing else polls its state, so this check is the one thing that surfaces it.</summary>
public sealed class MediaWorkerReadinessCheck(DalraDex.Rag.Media.Worker.MediaWorkerClient worker)
    : Microsoft.Extensions.Diagnostics.HealthChecks.IHealthCheck
{
    /// <summary>
    /// Synchronous: it only reads the worker's current fields and never starts or probes it.
    /// </summary>
    public Task<Microsoft.Extensions.Diagnostics.HealthChecks.HealthCheckResult> CheckHealthAsync(
        Microsoft.Extensions.Diagnostics.HealthChecks.HealthCheckContext context,
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult(Evaluate(worker.State, worker.Pid, worker.UnexpectedExits, worker.LastError));
    }

    /// <summary>
    /// Failed is Degraded, not Unhealthy, because the next transcription starts a fresh worker.
    /// Running, Stopped and any other state are Healthy. A null lastError reads as "unknown".
    /// </summary>
    internal static Microsoft.Extensions.Diagnostics.HealthChecks.HealthCheckResult Evaluate(
        DesktopHost.Processes.ProcessState state, int? pid, int unexpectedExits, string lastError) =>
        state switch
        {
            DesktopHost.Processes.ProcessState.Failed =>
                Microsoft.Extensions.Diagnostics.HealthChecks.HealthCheckResult.Degraded(
                    "transcription worker failed: " + (lastError ?? "unknown") + " — the next transcription starts a fresh one"),
            DesktopHost.Processes.ProcessState.Running =>
                Microsoft.Extensions.Diagnostics.HealthChecks.HealthCheckResult.Healthy(
                    unexpectedExits == 0
                        ? $"transcription worker running (pid {pid})"
                        : $"transcription worker running (pid {pid}; {unexpectedExits} unexpected exit(s) since the host started)"),
            DesktopHost.Processes.ProcessState.Stopped =>
                Microsoft.Extensions.Diagnostics.HealthChecks.HealthCheckResult.Healthy(
                    "transcription worker idle — starts on the first transcription"),
            _ => Microsoft.Extensions.Diagnostics.HealthChecks.HealthCheckResult.Healthy(
                "transcription worker " + state.ToString().ToLowerInvariant()),
        };
}
