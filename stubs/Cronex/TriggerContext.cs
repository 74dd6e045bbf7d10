// A small replacement of the Cronex package, which no registry here serves: only the members Filer calls, on Cronos.
namespace Cronex;

/// <summary>What a handler is told about the fire that started it.</summary>
public sealed class TriggerContext
{
    public required string TriggerId { get; init; }

    /// <summary>How many times this trigger has fired, this fire included.</summary>
    public int FireCount { get; init; }
}

/// <summary>A registered trigger as the scheduler currently sees it.</summary>
public sealed class CronexTrigger
{
    internal CronexTrigger(string id, CronexExpression expression, Func<TriggerContext, CancellationToken, Task> handler, DateTimeOffset? next)
    {
        Id = id;
        Expression = expression;
        Handler = handler;
        NextFireTime = next;
    }

    internal string Id { get; }

    internal CronexExpression Expression { get; }

    /// <summary>When the trigger fires next, or null when its schedule has no further occurrence.</summary>
    public DateTimeOffset? NextFireTime { get; internal set; }

    internal Func<TriggerContext, CancellationToken, Task> Handler { get; }

    internal int FireCount { get; set; }

    internal bool Running { get; set; }
}
