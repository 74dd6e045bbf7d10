// A small replacement of the IndexThinking package, which no registry here serves.
using IndexThinking.Agents;
using IronHive.Agent.Context;
using IronHive.Agent.Loop;
using IronHive.Agent.Tracking;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace IndexThinking.Client
{
    public sealed class ThinkingChatClientOptions
    {
        /// <summary>Ask the model for its reasoning.</summary>
        public bool EnableReasoning { get; set; } = true;

        /// <summary>Keep the reasoning on the response's metadata.</summary>
        public bool IncludeThinkingInMetadata { get; set; }
    }
}

namespace IndexThinking.Agents
{
    using IndexThinking.Client;

    /// <summary>Keeps the reasoning of each turn, by turn number.</summary>
    public interface IThinkingTurnManager
    {
        void Record(string reasoning);

        IReadOnlyList<string> Turns { get; }
    }

    internal sealed class InMemoryThinkingTurnManager : IThinkingTurnManager
    {
        private readonly List<string> _turns = [];

        public void Record(string reasoning)
        {
            lock (_turns) _turns.Add(reasoning);
        }

        public IReadOnlyList<string> Turns
        {
            get { lock (_turns) return _turns.ToList(); }
        }
    }

    /// <summary>The agent loop with reasoning asked for (when enabled) and each turn's reasoning kept.</summary>
    public sealed class ThinkingAgentLoop(
        IChatClient client, IThinkingTurnManager turns, AgentOptions options, ThinkingChatClientOptions thinking,
        IUsageTracker? usageTracker = null, ContextManager? contextManager = null, IToolRetriever? toolRetriever = null,
        IEnumerable<ITurnObserver>? turnObservers = null)
        : AgentLoop(client, options, usageTracker, contextManager, toolRetriever,
            [.. turnObservers ?? [], new ReasoningKeeper(turns, thinking)])
    {
        protected override ChatOptions BuildChatOptions(IList<AITool> tools, ChatToolMode? toolMode)
        {
            var chat = base.BuildChatOptions(tools, toolMode);
            if (thinking.EnableReasoning)
                chat.Reasoning ??= new ReasoningOptions { Effort = ReasoningEffort.Medium };
            return chat;
        }

        private sealed class ReasoningKeeper(IThinkingTurnManager turns, ThinkingChatClientOptions thinking) : ITurnObserver
        {
            public void OnTurnCompleted(TurnRecord turn)
            {
                if (thinking.IncludeThinkingInMetadata)
                    turns.Record(turn.Reasoning);
            }
        }
    }
}

namespace IndexThinking.Extensions
{
    public static class IndexThinkingServiceCollectionExtensions
    {
        public static IServiceCollection AddIndexThinkingAgents(this IServiceCollection services) => services;

        public static IServiceCollection AddIndexThinkingInMemoryStorage(this IServiceCollection services)
        {
            services.TryAddSingleton<IThinkingTurnManager, InMemoryThinkingTurnManager>();
            return services;
        }
    }
}
