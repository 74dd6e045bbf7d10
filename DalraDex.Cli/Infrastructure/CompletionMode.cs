using System.Diagnostics;
using System.Net;
using System.Text.Json;
using DalraDex.Wire;
using Microsoft.Extensions.AI;

namespace DalraDex.Cli.Infrastructure;

/// <summary>
/// `--complete` mode — one stateless text completion, driven from the browser process's AI transport
/// adapter over stdio. Reads a <see cref="CompletionRequest"/> from stdin, answers with
/// one or more <see cref="CompletionReply"/> lines on stdout, exits.
/// </summary>
/// <remarks>
/// <para>
/// No agent loop, no thread, no tools, no permission gate — the caller already decided a completion is
/// wanted. The CLI process boundary stays until the host-decoupling pass
/// lands; this mode does not ride it.
/// </para>
/// </remarks>
internal static class CompletionMode
{
    /// <summary>The argv flag that selects this mode.</summary>
    public const string Flag = "--complete";

    /// <summary>Exit code when the completion produced a reply, success or a clean domain failure.</summary>
    public const int ExitReplied = 0;

    /// <summary>Exit code when the request never arrived or was not understood.</summary>
    public const int ExitBadRequest = 2;

    private static readonly JsonSerializerOptions s_json = CompletionWire.Json;
    internal static JsonSerializerOptions Json => s_json;

    /// <summary>Reads one request, completes it, writes the reply line(s).</summary>
    public static async Task<int> RunAsync(
        FilerChatProviderRegistry registry,
        string providerName,
        string model,
        TextReader stdin,
        TextWriter stdout,
        TextWriter stderr,
        CancellationToken cancellationToken = default)
    {
        CompletionRequest? request;
        try
        {
            var line = await stdin.ReadToEndAsync(cancellationToken);
            request = JsonSerializer.Deserialize<CompletionRequest>(line, s_json);
        }
        catch (JsonException e)
        {
            await stderr.WriteLineAsync("[dalradex:complete] FATAL request is not valid JSON: "
                + StderrExceptionFormat.OneLine(e));
            await WriteAsync(stdout, CompletionReply.Failed("bad-request", "The completion request was not valid JSON."));
            return ExitBadRequest;
        }

        if (request is null || string.IsNullOrWhiteSpace(request.Prompt))
        {
            await stderr.WriteLineAsync("[dalradex:complete] FATAL request has no prompt");
            await WriteAsync(stdout, CompletionReply.Failed("bad-request", "The completion request has no prompt."));
            return ExitBadRequest;
        }

        var provider = registry.Resolve(providerName);
        if (provider is null)
        {
            // A configuration outcome, not a process failure: the product interviewed for the provider
            // before asking for a completion, so this is reachable only as a race with settings.
            await stderr.WriteLineAsync($"[dalradex:complete] provider={providerName} outcome=not-configured");
            await WriteAsync(stdout, CompletionReply.Failed(
                "not-configured", $"The AI provider '{providerName}' is not configured."));
            return ExitReplied;
        }

        var started = Stopwatch.GetTimestamp();
        var reply = await CompleteAsync(
            await provider.GetChatClientAsync(string.IsNullOrWhiteSpace(model) ? null : model, cancellationToken),
            request, provider.ProviderName, model, cancellationToken);
        var ms = (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds;

        // Stderr is an operational transcript, never where completed work is filed.
        await stderr.WriteLineAsync(
            $"[dalradex:complete] provider={provider.ProviderName} model={model ?? "(default)"} ms={ms} "
            + (reply.Ok ? $"outcome=ok chars={reply.Text?.Length ?? 0} rerouted={reply.Rerouted}"
                        : $"outcome={reply.ErrorClass}"));
        await WriteAsync(stdout, reply);
        return ExitReplied;
    }

    /// <summary>
    /// Sends the request and maps the outcome to a reply — the seam getting its own tests against a
    /// substitute <see cref="IChatClient"/>.
    /// </summary>
    internal static async Task<CompletionReply> CompleteAsync(
        IChatClient client,
        CompletionRequest request,
        string providerName,
        string model,
        CancellationToken cancellationToken)
    {
        try
        {
            var response = await client.GetResponseAsync(BuildMessages(request), BuildOptions(request), cancellationToken);

            // IronHive's fallback provider records the origin on the response, which is the only place
            // that signal survives the call — asking IModelFallbackSignal instead
            // would race this request against every other in-process caller.
            var rerouted = response.AdditionalProperties is { } props
                && props.TryGetValue("filer.rerouted-from", out var from)
                && from is string { Length: > 0 };

            return new CompletionReply
            {
                Ok = true,
                Text = response.Text ?? string.Empty,
                Provider = providerName,
                Model = response.ModelId ?? model,
                Rerouted = rerouted,
                FinishReason = response.FinishReason?.Value,
            };
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            throw; // the caller walked away; that is not a failure to report
        }
        catch (Exception e)
        {
            return CompletionReply.Failed(Classify(e), ErrorMessageSanitizer.SanitizeForUser(e));
        }
    }

    /// <summary>The request as an IronHive/AI conversation — one user turn, optional images.</summary>
    internal static List<ChatMessage> BuildMessages(CompletionRequest request)
    {
        var messages = new List<ChatMessage>();
        if (!string.IsNullOrWhiteSpace(request.SystemPrompt))
            messages.Add(new ChatMessage(ChatRole.System, request.SystemPrompt));

        // The caller's own prepared conversation: earlier turns, verbatim in order, before the final
        // user text.
        foreach (var turn in request.Messages ?? [])
        {
            if (string.IsNullOrEmpty(turn.Content))
                continue;
            var role = string.Equals(turn.Role, "assistant", StringComparison.OrdinalIgnoreCase)
                ? ChatRole.Assistant
                : string.Equals(turn.Role, "system", StringComparison.OrdinalIgnoreCase)
                    ? ChatRole.System
                    : ChatRole.User;
            messages.Add(new ChatMessage(role, turn.Content));
        }

        var content = new List<AIContent> { new TextContent(request.Prompt) };
        foreach (var image in request.Images ?? [])
        {
            if (string.IsNullOrWhiteSpace(image.Base64) || string.IsNullOrWhiteSpace(image.MediaType))
                continue;
            content.Add(new DataContent(Convert.FromBase64String(image.Base64), image.MediaType));
        }
        messages.Add(new ChatMessage(ChatRole.User, content));
        return messages;
    }

    /// <summary>The portable options; the reasoning off switch rides in <see cref="ChatOptions.Reasoning"/>.</summary>
    internal static ChatOptions BuildOptions(CompletionRequest request)
    {
        var options = new ChatOptions();
        if (request.Temperature is { } temperature)
            options.Temperature = (float)temperature;
        if (request.MaxTokens is { } maxTokens)
            options.MaxOutputTokens = maxTokens;
        if (request.JsonMode == true)
            options.ResponseFormat = ChatResponseFormat.Json;

        // The off switch is the one IronHive honours uniformly: its reasoning extension reads
        // ReasoningOptions.Effort itself and translates it per provider.
        if (string.Equals(request.Thinking, "off", StringComparison.OrdinalIgnoreCase))
            options.Reasoning = new ReasoningOptions { Effort = ReasoningEffort.None };

        return options;
    }

    /// <summary>
    /// Transport exception → reply error class. The bucket is read off the shapes each SDK leaves
    /// behind: the exception type name, the HTTP status, or a timeout.
    /// </summary>
    internal static string Classify(Exception exception)
    {
        for (var current = exception; current is not null; current = current.InnerException)
        {
            if (current.GetType().Name.Contains("ContextLength", StringComparison.Ordinal))
                return "context-length";

            switch (current)
            {
                case HttpRequestException { StatusCode: { } status }:
                    return status switch
                    {
                        HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => "auth",
                        HttpStatusCode.NotFound => "not-found",
                        HttpStatusCode.TooManyRequests => "rate-limit",
                        HttpStatusCode.RequestTimeout or HttpStatusCode.GatewayTimeout => "timeout",
                        _ => "unexpected",
                    };
                case TimeoutException or TaskCanceledException:
                    return "timeout";
            }
        }
        return "unexpected";
    }

    private static async Task WriteAsync(TextWriter stdout, CompletionReply reply)
    {
        await stdout.WriteLineAsync(JsonSerializer.Serialize(reply, s_json));
        await stdout.FlushAsync();
    }
}
