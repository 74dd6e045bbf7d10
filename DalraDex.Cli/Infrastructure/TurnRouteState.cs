/*
 * Holds the latest reroute behind a lock: the pinned provider and the model that answered. Null
 * means no reroute, Record overwrites any earlier one, and Reset clears it.
 */
namespace DalraDex.Cli.Infrastructure;

public sealed class TurnRouteState
{
    private readonly Lock _gate = new();
    private (string PinnedProvider, string? AnsweredModel)? _rerouted;

    public void Reset()
    {
        lock (_gate)
            _rerouted = null;
    }

    public void Record(string pinnedProvider, string? answeredModel)
    {
        lock (_gate)
            _rerouted = (pinnedProvider, answeredModel);
    }

    public (string PinnedProvider, string? AnsweredModel)? Rerouted
    {
        get
        {
            lock (_gate)
                return _rerouted;
        }
    }
}
