namespace DalraDex.Cli.Infrastructure;

/// <summary>The FluxGuard flag of one turn: the first guard detail raised while it ran.</summary>
public sealed class TurnGuardState
{
    private string? _flag;

    public string? Flag => _flag;

    /// <summary>
    /// Only the first detail sticks, even when several threads raise at once; later calls leave it
    /// unchanged.
    /// </summary>
    public void Raise(string detail) => Interlocked.CompareExchange(ref _flag, detail, null);

    /// <summary>
    /// Clears the flag so the next turn starts with none.
    /// </summary>
    public void Reset() => _flag = null;
}
