namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// Cancel-and-restart slot: each <see cref="Restart"/> cancels the token handed out by the
/// previous call and returns a fresh one.
/// </summary>
/// <remarks>
/// The previous <see cref="CancellationTokenSource"/> is cancelled and disposed at the next
/// <see cref="Restart"/> or at <see cref="Dispose"/>, not when its holder finishes.
/// Calls are serialized by an internal lock.
/// </remarks>
internal sealed class DebounceSlot : IDisposable
{
    private readonly Lock _gate = new();
    private CancellationTokenSource? _current;
    private bool _disposed;

    /// <summary>Cancel the token handed out by the previous call and return a fresh one.
    /// Returns <see langword="null"/> once the slot has been disposed.</summary>
    public CancellationToken? Restart()
    {
        using (_gate.EnterScope())
        {
            // After disposal no new source is created, so a late caller gets null instead of a
            // token nobody would ever cancel or dispose.
            if (_disposed) return null;
            // Cancel must come before Dispose: cancelling a disposed source throws
            // ObjectDisposedException, and holders of the old token must see cancellation.
            _current?.Cancel();
            _current?.Dispose();
            _current = new CancellationTokenSource();
            return _current.Token;
        }
    }

    public void Dispose()
    {
        using (_gate.EnterScope())
        {
            // A repeated Dispose is a no-op.
            if (_disposed) return;
            _disposed = true;
            _current?.Cancel();
            _current?.Dispose();
            _current = null;
        }
    }
}
