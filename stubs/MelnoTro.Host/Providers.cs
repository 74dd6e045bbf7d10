// A small replacement of the MelnoTro.Host package, which no registry here serves.
using System.Runtime.CompilerServices;
using LMSupply.Generator;
using LMSupply.Generator.Abstractions;
using MelnoTro.Host.Config;
using Microsoft.Extensions.AI;
using L = LMSupply.Generator.Models;

namespace MelnoTro.Host.Providers;

/// <summary>Local inference through LMSupply, as a chat client (text in, text out).</summary>
public sealed class LMSupplyChatClientProvider(LMSupplyConfig config, GeneratorOptions? options)
{
    private IGeneratorModel? _model;

    public string ProviderName => "lmsupply";

    public async Task<IChatClient> GetChatClientAsync(string? model, CancellationToken cancellationToken)
    {
        _model ??= await LocalGenerator.LoadAsync(model ?? config.GeneratorModel ?? "auto", options, cancellationToken);
        return new GeneratorChatClient(_model);
    }

    private sealed class GeneratorChatClient(IGeneratorModel model) : IChatClient
    {
        private static IEnumerable<L.ChatMessage> Map(IEnumerable<ChatMessage> messages) => messages.Select(m => new L.ChatMessage(
            m.Role == ChatRole.System ? L.ChatRole.System : m.Role == ChatRole.Assistant ? L.ChatRole.Assistant : L.ChatRole.User, m.Text));

        private static L.GenerationOptions Options(ChatOptions? o) => new() { MaxTokens = o?.MaxOutputTokens, Temperature = o?.Temperature };

        public async Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default)
            => new(new ChatMessage(ChatRole.Assistant, await model.GenerateChatCompleteAsync(Map(messages), Options(options), cancellationToken))) { ModelId = model.ModelId };

        public async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null,
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            await foreach (var piece in model.GenerateChatAsync(Map(messages), Options(options), cancellationToken))
                yield return new ChatResponseUpdate(ChatRole.Assistant, piece) { ModelId = model.ModelId };
        }

        public object? GetService(Type serviceType, object? serviceKey = null) => serviceType.IsInstanceOfType(this) ? this : null;

        public void Dispose()
        {
        }
    }
}
