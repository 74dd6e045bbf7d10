namespace DalraDex.Rag.Services;

/// <summary>
/// A route the owner pinned could not be seated, so the question was not asked. What was asked of
/// which route is <see cref="System.Exception.InnerException"/>; this is the client's contract, surfaced
/// as <c>PINNED_ROUTE_UNAVAILABLE</c> rather than as a generic completion failure.
/// </summary>
public sealed class PinnedRouteUnavailableException : InvalidOperationException
{
    /// <summary>
    /// The inner exception is required because it records what was asked of which route.
    /// </summary>
    public PinnedRouteUnavailableException(string message, Exception inner) : base(message, inner)
    {
    }
}
