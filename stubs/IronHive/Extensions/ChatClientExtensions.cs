// A small replacement of the IronHive package, which no registry here serves.
using IronHive.Abstractions.Messages;
using Microsoft.Extensions.AI;

namespace IronHive.Extensions.AI;

public static class MessageGeneratorChatClientExtensions
{
    /// <summary>The generator as a chat client for <paramref name="modelId"/>, named after <paramref name="providerId"/>.</summary>
    public static IChatClient AsChatClient(this IMessageGenerator generator, string modelId, string providerId)
        => new GeneratorChatClient(generator.ForModel(modelId), modelId, providerId);

    private sealed class GeneratorChatClient(IChatClient inner, string modelId, string providerId) : DelegatingChatClient(inner)
    {
        private readonly ChatClientMetadata _metadata = new(providerId, null, modelId);

        public override object? GetService(Type serviceType, object? serviceKey = null) =>
            serviceKey is null && serviceType == typeof(ChatClientMetadata) ? _metadata : base.GetService(serviceType, serviceKey);
    }
}
