using IronProw.Core;

namespace DalraDex.Cli.Infrastructure;

/// <summary>The gateway transitions (retries, fallbacks) of the model call running on this async flow.</summary>
public sealed class GatewayCallTrace : IDisposable
{
    private static readonly AsyncLocal<GatewayCallTrace?> s_current = new();
    private readonly GatewayCallTrace? _outer;
    private readonly List<ProwTransition> _transitions = [];

    private GatewayCallTrace()
    {
        // Traces nest: the enclosing one is kept so disposing restores it, and Begin/Dispose must
        // pair in reverse order.
        _outer = s_current.Value;
        s_current.Value = this;
    }

    /// <summary>The trace of the call in progress, or null outside one.</summary>
    public static GatewayCallTrace? Current => s_current.Value;

    /// <summary>Starts tracing one call; disposing ends it.</summary>
    public static GatewayCallTrace Begin() => new();

    public IReadOnlyList<ProwTransition> Transitions
    {
        // Returns a copy taken under the lock, so callers can enumerate while Add runs on another
        // thread.
        get { lock (_transitions) return [.. _transitions]; }
    }

    public void Add(ProwTransition transition)
    {
        lock (_transitions)
            _transitions.Add(transition);
    }

    public void Dispose() => s_current.Value = _outer;
}
