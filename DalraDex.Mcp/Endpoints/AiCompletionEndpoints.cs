/*
 * Serves POST /api/ai/complete, turning a prompt with an optional system prompt, temperature,
 * token cap and images into a single model completion. HandleComplete validates the request,
 * narrows a routing text service to its helper role and disables thinking, and sends text-only
 * requests straight to CompleteAsync. Requests with images try the remote multimodal call first.
 * If that is unavailable, they fall back to CompleteWithLocalVisionAsync, which decodes inline
 * images, has the local vision runtime produce OCR text and captions, and folds them into the
 * prompt for a text-only completion. On every path a whitespace-only completion becomes a 500, and
 * an exception becomes a 500 whose detail is a sanitized message.
 */
using DalraDex.Mcp.Services;
using DalraDex.Rag.Media;
using DalraDex.Rag.Services;
using FluxImprover.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace DalraDex.Mcp.Endpoints;

/// <summary>
/// AI generation endpoints for the UI — freeform LLM tasks that aren't search or ingestion.
///
/// Uses the server's registered <see cref="ITextGenerationService"/>.
/// </summary>
public static partial class AiCompletionEndpoints
{
    /// <summary>
    /// Returned with 409 in two cases: when the runtime is not Ready before decoding, and when
    /// DescribeAsync throws LocalVisionNotInstalledException.
    /// </summary>
    private const string LocalVisionNotInstalledMessage =
        "This request includes an image. Reading images with the local vision models needs a " +
        "one-time download that has not been done yet — open Settings > AI > Image Understanding " +
        "and install them, or switch to a remote vision-capable model.";

    private const string LocalVisionNotInlineImageMessage =
        "On the local route, image input must be inline (data:image/…;base64,…) — remote URLs are not " +
        "fetched by the local vision models.";

    /// <summary>
    /// The 20 here is literal message text; the TooLarge outcome that selects this message comes
    /// from DataUrlImage.TryParse.
    /// </summary>
    private static readonly string LocalVisionImageTooLargeMessage =
        $"An attached image exceeds the local vision limit of {20} MB.";

    /// <summary>
    /// States the same count as the check in CompleteWithLocalVisionAsync, which rejects more than
    /// 8 images, so the two must change together.
    /// </summary>
    private static readonly string LocalVisionTooManyImagesMessage =
        $"At most {8} images per request on the local route.";

    public static void MapAiCompletionEndpoints(this WebApplication app)
    {
        app.MapPost("/api/ai/complete", HandleComplete);
    }

    /// <summary>
    /// The text service is nullable so the handler can answer 503 when none is resolved; the vision
    /// runtime is used only by the local fallback.
    /// </summary>
    private static async Task<IResult> HandleComplete(
        [Microsoft.AspNetCore.Mvc.FromBody] AiCompleteRequest request,
        [Microsoft.AspNetCore.Mvc.FromServices] ITextGenerationService? textGen,
        [Microsoft.AspNetCore.Mvc.FromServices] DalraDex.Rag.Media.ILocalVisionRuntime vision,
        ILoggerFactory loggerFactory,
        CancellationToken cancellationToken)
    {
        // Prompt defaults to an empty string, so a missing, empty or whitespace prompt gets a 400
        // before any model is touched.
        if (string.IsNullOrWhiteSpace(request.Prompt))
        {
            return Results.BadRequest(new { error = "Prompt is required." });
        }

        if (textGen is null)
        {
            return Results.Problem(
                detail: "No language model is currently configured.",
                statusCode: StatusCodes.Status503ServiceUnavailable,
                title: "AI completion unavailable"
            );
        }

        // Route this request to the helper model role.
        if (textGen is LiveTextGenerationService liveRouter)
        {
            // From here on textGen is the helper-role service, and both the text path and the
            // image path below use it.
            textGen = liveRouter.ForRole(ModelRole.Helper);
        }

        var options = new CompletionOptions
        {
            SystemPrompt = request.SystemPrompt,
            Temperature = request.Temperature,
            MaxTokens = request.MaxTokens,
            // Lightweight endpoint — skip chain-of-thought tokens for faster responses
            Thinking = ThinkingMode.Disabled,
        };

        // Vision pass-through. Remote gateway first; then the local on-device vision models when
        // the gateway is absent, vision-incapable, or rejects the multimodal payload.
        if (request.ImageUrls is { Count: > 0 })
        {
            // Both vision routes receive the same options, so thinking stays disabled and the
            // caller's temperature and token cap apply there too.
            var visionOptions = options;
            // This test runs after the role swap above: a service that is not a
            // LiveTextGenerationService has no remote multimodal call, so images go straight to
            // the local runtime.
            if (textGen is not LiveTextGenerationService live)
            {
                return await CompleteWithLocalVisionAsync(request, textGen, vision, visionOptions, loggerFactory, cancellationToken);
            }

            try
            {
                var visionContent = await live.TryCompleteWithImagesAsync(
                    request.Prompt, request.ImageUrls, visionOptions, cancellationToken);
                // Only null falls back to the local runtime; a returned whitespace string is
                // treated as an empty completion, not as a reason to fall back.
                if (visionContent is null)
                {
                    return await CompleteWithLocalVisionAsync(request, live, vision, visionOptions, loggerFactory, cancellationToken);
                }

                if (string.IsNullOrWhiteSpace(visionContent))
                {
                    // The warning records prompt length and MaxTokens so the empty result can be
                    // compared with the budget the caller set.
                    LogEmptyCompletion(loggerFactory.CreateLogger(nameof(AiCompletionEndpoints)), request.Prompt.Length, request.MaxTokens);
                    return Results.Problem(
                        detail: "The model returned an empty completion — the token budget may have been consumed before any output.",
                        statusCode: StatusCodes.Status500InternalServerError,
                        title: "AI completion produced no content"
                    );
                }

                return Results.Ok(new AiCompleteResponse { Content = visionContent });
            }
            catch (Exception ex)
            {
                // Any exception from the remote vision call ends here without trying the local
                // fallback; the user sees only the sanitized message while the full exception goes
                // to the log.
                LogCompletionFailed(loggerFactory.CreateLogger(nameof(AiCompletionEndpoints)), request.Prompt.Length, ex);
                return Results.Problem(
                    detail: ChatErrorMessageSanitizer.SanitizeForUser(ex),
                    statusCode: StatusCodes.Status500InternalServerError,
                    title: "AI vision completion failed"
                );
            }
        }

        // Text-only path, reached only when ImageUrls is null or empty.
        try
        {
            var completion = await textGen.CompleteAsync(request.Prompt, options, cancellationToken);
            if (string.IsNullOrWhiteSpace(completion))
            {
                LogEmptyCompletion(loggerFactory.CreateLogger(nameof(AiCompletionEndpoints)), request.Prompt.Length, request.MaxTokens);
                return Results.Problem(
                    detail: "The model returned an empty completion — the token budget may have been consumed before any output.",
                    statusCode: StatusCodes.Status500InternalServerError,
                    title: "AI completion produced no content"
                );
            }
            return Results.Ok(new AiCompleteResponse { Content = completion });
        }
        catch (Exception ex)
        {
            LogCompletionFailed(loggerFactory.CreateLogger(nameof(AiCompletionEndpoints)), request.Prompt.Length, ex);
            return Results.Problem(
                detail: ChatErrorMessageSanitizer.SanitizeForUser(ex),
                statusCode: StatusCodes.Status500InternalServerError,
                title: "AI completion failed"
            );
        }
    }

    /// <summary>
    /// The LoggerMessage attribute supplies the bodies of these partial logging methods, which is
    /// why the class is declared partial.
    /// </summary>
    [Microsoft.Extensions.Logging.LoggerMessage(Level = Microsoft.Extensions.Logging.LogLevel.Error, Message = "POST /api/ai/complete failed for prompt length {PromptLength}")]
    private static partial void LogCompletionFailed(Microsoft.Extensions.Logging.ILogger logger, int promptLength, Exception ex);

    [Microsoft.Extensions.Logging.LoggerMessage(Level = Microsoft.Extensions.Logging.LogLevel.Warning, Message = "POST /api/ai/complete returned an empty completion for prompt length {PromptLength}, maxTokens {MaxTokens}")]
    private static partial void LogEmptyCompletion(Microsoft.Extensions.Logging.ILogger logger, int promptLength, int? maxTokens);

    /// <summary>
    /// The local on-device vision route — the fallback when no remote vision model is usable.
    /// Runs the local OCR + captioner, then calls the text model with the evidence folded into
    /// the prompt. Inline (data:) images only — remote URLs are not fetched on this route.
    /// </summary>
    private static async Task<IResult> CompleteWithLocalVisionAsync(
        AiCompleteRequest request,
        ITextGenerationService textGen,
        DalraDex.Rag.Media.ILocalVisionRuntime vision,
        CompletionOptions options,
        ILoggerFactory loggerFactory,
        CancellationToken cancellationToken)
    {
        // A missing runtime and one that is not yet Ready both get the same 409 install message,
        // before any image is decoded.
        if (vision is null || vision.State != MediaRuntimeState.Ready)
        {
            return Results.Json(new { error = LocalVisionNotInstalledMessage }, statusCode: StatusCodes.Status409Conflict);
        }

        // Non-null here because both callers run only inside the branch that requires at least one
        // image.
        var imageUrls = request.ImageUrls!;
        // The count cap is checked before decoding, so a request with nine images gets a 400
        // without any of them being parsed.
        if (imageUrls.Count > 8)
        {
            return Results.BadRequest(new { error = LocalVisionTooManyImagesMessage });
        }

        var decoded = new List<byte[]>(imageUrls.Count);
        byte[] bytes = [];
        foreach (var url in imageUrls)
        {
            // The first URL that fails to parse aborts the whole request, so the runtime never
            // sees a partial image set; with three images where the second is a remote URL, the
            // third is never parsed and the caller gets 400.
            var error = DataUrlImage.TryParse(url, out bytes);
            if (error == DataUrlImage.ParseError.None)
            {
                decoded.Add(bytes);
                continue;
            }

            // TooLarge maps to 413; every other parse error maps to 400 with the inline-only
            // message.
            return error == DataUrlImage.ParseError.TooLarge
                ? Results.Json(new { error = LocalVisionImageTooLargeMessage }, statusCode: StatusCodes.Status413PayloadTooLarge)
                : Results.BadRequest(new { error = LocalVisionNotInlineImageMessage });
        }

        var localLogger = loggerFactory.CreateLogger(nameof(AiCompletionEndpoints));
        // The outer catch maps two kinds of failure to a sanitized 500: runtime errors other than
        // the not-installed case, and any failure of the text completion.
        try
        {
            IReadOnlyList<LocalVisionDescription> descriptions;
            try
            {
                descriptions = await vision.DescribeAsync(decoded, cancellationToken);
            }
            catch (LocalVisionNotInstalledException)
            {
                return Results.Json(new { error = LocalVisionNotInstalledMessage }, statusCode: StatusCodes.Status409Conflict);
            }

            // These totals are used only for the log line. For two images with 120 and 0 OCR
            // characters and one non-null caption, the log reads 2 images, 120 OCR chars, 1
            // caption.
            var ocrChars = 0;
            var captions = 0;
            foreach (var description in descriptions)
            {
                ocrChars += description.OcrText.Length;
                if (description.Caption is not null)
                {
                    captions++;
                }
            }

            LogLocalVision(localLogger, decoded.Count, ocrChars, captions);

            // The text model never sees pixels; it answers from the user prompt merged with the
            // OCR text and captions by LocalVisionPrompt.Compose.
            var enrichedPrompt = LocalVisionPrompt.Compose(request.Prompt, descriptions);
            var localContent = await textGen.CompleteAsync(enrichedPrompt, options, cancellationToken);
            if (string.IsNullOrWhiteSpace(localContent))
            {
                // Logs the enriched prompt length, which includes the folded-in image evidence;
                // the failure log below uses the caller's original prompt length instead.
                LogEmptyCompletion(localLogger, enrichedPrompt.Length, request.MaxTokens);
                return Results.Problem(
                    detail: "The model returned an empty completion — the token budget may have been consumed before any output.",
                    statusCode: StatusCodes.Status500InternalServerError,
                    title: "AI completion produced no content"
                );
            }

            return Results.Ok(new AiCompleteResponse { Content = localContent });
        }
        catch (Exception ex)
        {
            LogCompletionFailed(localLogger, request.Prompt.Length, ex);
            return Results.Problem(
                detail: ChatErrorMessageSanitizer.SanitizeForUser(ex),
                statusCode: StatusCodes.Status500InternalServerError,
                title: "AI vision completion failed"
            );
        }
    }

    [Microsoft.Extensions.Logging.LoggerMessage(Level = Microsoft.Extensions.Logging.LogLevel.Information, Message = "POST /api/ai/complete answered {ImageCount} image(s) via the local vision runtime ({OcrChars} OCR chars, {Captions} caption(s))")]
    private static partial void LogLocalVision(Microsoft.Extensions.Logging.ILogger logger, int imageCount, int ocrChars, int captions);
}

/// <summary>
/// Request body for <c>POST /api/ai/complete</c>.
/// </summary>
public sealed class AiCompleteRequest
{
    /// <summary>
    /// Defaults to empty, so an omitted prompt reaches the 400 check rather than arriving as null.
    /// </summary>
    public string Prompt { get; init; } = string.Empty;
    public string? SystemPrompt { get; init; }
    /// <summary>
    /// A null value leaves the setting unset in CompletionOptions; MaxTokens also appears in the
    /// empty-completion warning.
    /// </summary>
    public float? Temperature { get; init; }
    public int? MaxTokens { get; init; }

    /// <summary>
    /// Optional base64 data URLs of images for the vision pass-through. Served by a
    /// vision-capable remote model, else the local on-device vision models.
    /// </summary>
    public IReadOnlyList<string>? ImageUrls { get; init; }
}

/// <summary>
/// Response body for <c>POST /api/ai/complete</c>.
/// </summary>
public sealed class AiCompleteResponse
{
    /// <summary>
    /// On a 200 response this is never blank, since whitespace-only completions are turned into 500
    /// problems.
    /// </summary>
    public string Content { get; init; } = string.Empty;
}
