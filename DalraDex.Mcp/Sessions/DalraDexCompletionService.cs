using System.Text.Json;
using DalraDex.Rag.Services;
using DalraDex.Wire;
using FluxImprover.Services;

namespace DalraDex.Mcp.Sessions;

/// <summary>
/// Completions for routes whose vendor speaks its own wire, answered by the agent stack: one
/// <c>dalradex --complete</c> per call, with the route's provider and model, the request as JSON on stdin and
/// the last reply line read back. A failed reply, or a rerouted one when the route is pinned, throws.
/// </summary>
public sealed class DalraDexCompletionService(DalraDexOneShotRunner runner) : IAgentStackCompletion
{
    public async Task<string> CompleteAsync(ResolvedChatRoute route, string prompt, CompletionOptions? options,
        IReadOnlyList<string> imageDataUrls, bool pinned, CancellationToken cancellationToken)
    {
        var request = new CompletionRequest
        {
            Prompt = prompt,
            SystemPrompt = options?.SystemPrompt,
            Temperature = options?.Temperature,
            MaxTokens = options?.MaxTokens,
            Thinking = options?.Thinking == ThinkingMode.Off ? CompletionWire.Thinking.Off : null,
            Images = imageDataUrls.Count == 0 ? null : [.. imageDataUrls.Select(Image)],
        };
        var result = await runner.RunAsync("--complete", JsonSerializer.Serialize(request, CompletionWire.Json), route, cancellationToken);
        // Only the last non-empty stdout line is taken as the reply, and any earlier output lines
        // are ignored. A last line that is not JSON throws from the deserialiser, not with the
        // messages below.
        var last = result.Stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault();
        var reply = last is null ? null : JsonSerializer.Deserialize<CompletionReply>(last, CompletionWire.Json);
        if (reply is not { Ok: true })
            throw new InvalidOperationException(reply is null
                ? $"dalradex --complete answered nothing (exit {result.ExitCode}): {result.Stderr.Trim()}"
                : $"The completion failed ({reply.ErrorClass}): {reply.Message}");
        // Only an explicit Rerouted of true fails a pinned route. A missing flag counts as not
        // rerouted.
        if (pinned && reply.Rerouted == true)
            throw new InvalidOperationException($"The completion was answered by {reply.Provider}/{reply.Model}, not the pinned route.");
        return reply.Text ?? "";
    }

    // data:<media type>;base64,<data>
    private static CompletionImage Image(string dataUrl)
    {
        var comma = dataUrl.IndexOf(',');
        // For "data:image/png;base64,AAAA" the header is "image/png;base64" and the media type is
        // "image/png". With no comma, the whole string is taken as Base64 and the media type is
        // empty.
        var header = comma > 5 ? dataUrl[5..comma] : "";
        return new CompletionImage
        {
            MediaType = header.Split(';')[0],
            Base64 = comma >= 0 ? dataUrl[(comma + 1)..] : dataUrl,
        };
    }
}
