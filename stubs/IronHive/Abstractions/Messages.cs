// A small replacement of the IronHive package, which no registry here serves.
using Microsoft.Extensions.AI;

namespace IronHive.Abstractions.Messages;

/// <summary>A provider's message generator: the chat client it gives for one model.</summary>
public interface IMessageGenerator
{
    IChatClient ForModel(string modelId);
}
