using System.Threading.Channels;

namespace DalraDex.Agent.Server;

/// <summary>
/// Provides an ordered stream of tool invocation events emitted by the agent during execution.
/// Each implementation owns its own Channel, ensuring no shared mutable state between streams.
/// </summary>
public interface IToolInvocationStream
{
    /// <summary>
    /// Gets the channel writer for publishing tool invocation events.
    /// </summary>
    ChannelWriter<ToolInvocationEvent> Writer { get; }

    /// <summary>
    /// Gets the channel reader for consuming tool invocation events.
    /// </summary>
    ChannelReader<ToolInvocationEvent> Reader { get; }
}
