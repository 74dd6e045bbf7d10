using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using DalraDex.Rag.Options;
using DalraDex.Rag.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DalraDex.Mcp.Endpoints;

/// <summary>
/// REST endpoints for local model management.
/// Powers the client-side model selector.
/// </summary>
public static partial class LocalModelsEndpoints
{
    /// <summary>
    /// Switch to a different local model without restarting the backend. The
    /// switch walks the fallback chain built by
    /// <see cref="LocalAutoModelResolver.BuildLoadChain"/>. When the chain
    /// fails, the user is asked about an uncached fallback and the failure
    /// reason is returned. Returns success only when a chain candidate
    /// actually loaded.
    /// </summary>
    public static async Task<IResult> HandleSwitch(HttpContext ctx)
    {
        // Without a LocalModelManager, local model mode is off. This is still a 200 with
        // success=false, so the client's model selector reads it like any other failed switch.
        var manager = ctx.RequestServices.GetService<LocalModelManager>();
        if (manager is null)
        {
            return Results.Ok(new { success = false, error = "Local model mode not enabled" });
        }

        string? modelId;
        try
        {
            // A body that isn't JSON, lacks "modelId" (KeyNotFoundException) or has a non-string
            // modelId (InvalidOperationException) all land in the catch below as a 400.
            using var doc = await JsonDocument.ParseAsync(ctx.Request.Body);
            modelId = doc.RootElement.GetProperty("modelId").GetString();
        }
        catch (Exception ex)
        {
            if (GetLogger(ctx) is { } logger) LogInvalidRequestBody(logger, "POST /api/local/models/switch", ex);
            return Results.BadRequest(new { success = false, error = "Invalid request body" });
        }

        // Null, empty or whitespace ids pass parsing. They are refused with a 200, not a 400,
        // unlike a malformed body.
        if (string.IsNullOrWhiteSpace(modelId))
        {
            return Results.Ok(new { success = false, error = "modelId is required" });
        }

        // Configured context budget; null keeps the resolver's default.
        var budgetOptions = ctx.RequestServices.GetService<IOptions<FilerRagOptions>>();
        var maxContextLength = budgetOptions?.Value.Offline.MaxContextLength;

        // The chain is sized against the configured budget, or the resolver's default when none is
        // configured. The switch call itself still receives the raw nullable value.
        var chain = LocalAutoModelResolver.BuildLoadChain(
            modelId,
            maxContextLength ?? LocalAutoModelResolver.DefaultBudgetContextLength);

        string? switchError;
        try
        {
            switchError = await manager.SwitchWithFallbackChainAsync(
                chain,
                maxContextLength,
                null,
                FilerChatOptions.EffectiveFor(
                    modelId,
                    budgetOptions is null
                        ? ChatModelFloor.Sufficient
                        : budgetOptions.Value.Chat.PreferredModelFloor),
                true,
                true,
                ctx.RequestAborted);
        }
        catch (OperationCanceledException)
        {
            // A client abort is answered in the same success=false shape, not rethrown.
            return Results.Ok(new { success = false, error = "Request cancelled" });
        }

        if (switchError is not null)
        {
            // The uncached-fallback prompt runs only after the whole chain has failed. It runs
            // before the error is returned, so the response waits for it.
            await AskForUncachedFallbackAsync(manager, chain);
        }

        return switchError is null
            ? Results.Ok(new { success = true })
            : Results.Ok(new { success = false, error = switchError });
    }

    /// <summary>
    /// Passes the chat events through unchanged, touching a stall watch on each
    /// one so a producer that stops yielding is reported via <paramref name="onStall"/>.
    /// </summary>
    private static async IAsyncEnumerable<ChatStreamEvent> WithStallWatchAsync(
        IAsyncEnumerable<ChatStreamEvent> events,
        Action<TimeSpan> onStall,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The using disposes the watch when enumeration ends, faults, is cancelled or the consumer
        // stops early. No stall report can fire after the stream is gone.
        using var stallWatch = new GenerationStallWatch(StallThreshold, onStall, true);

        await foreach (var evt in events
            .WithCancellation(cancellationToken)
            .ConfigureAwait(false))
        {
            // Idle time is measured from the last event received. Time the consumer spends on a
            // yielded event also counts toward StallThreshold.
            stallWatch.Touch();
            yield return evt;
        }
    }
}
