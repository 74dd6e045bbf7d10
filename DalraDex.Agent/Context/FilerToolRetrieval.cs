using IronHive.Agent;
using IronHive.Agent.Context;

namespace DalraDex.Agent.Context;

/// <summary>
/// Builds the tool retriever for the filer agent: the backend's
/// <see cref="KeywordToolRetriever"/>, wrapped in the
/// <see cref="ToolSelectionTraceRetriever"/> decorator when a trace sink is
/// given, so the selected names each turn reach that sink.
/// </summary>
public static class FilerToolRetrieval
{
    /// <summary>Minimum number of scored tool slots per turn.</summary>
    public const int MinScoredSlots = 4;

    public static IToolRetriever Create(Action<string>? trace)
    {
        IToolRetriever inner = new KeywordToolRetriever();
        // Without a trace sink the keyword retriever is returned undecorated, so tracing is opt-in
        // per call.
        return trace is null ? inner : new ToolSelectionTraceRetriever(inner, trace);
    }
}
