using LMSupply.Exceptions;

namespace DalraDex.Cli.Infrastructure;

/// <summary>
/// A failure of the on-machine model route, with wording for someone who never left their machine.
/// <see cref="NeedsPerson"/> is set when only the person can fix it (the model is missing or must be downloaded).
/// </summary>
public sealed record LocalRouteFailure(string Message, bool NeedsPerson)
{
    public static LocalRouteFailure? Find(Exception? ex)
    {
        // Walks the InnerException chain from the outermost exception. The first match wins.
        for (var current = ex; current is not null; current = current.InnerException)
        {
            switch (current)
            {
                // Only a missing model or a failed download needs the person to act.
                case ModelNotFoundException or ModelDownloadException:
                    return new LocalRouteFailure(
                        "The local model isn't on this computer yet. Open Settings > AI to download it, or choose another model.", true);
                case InferenceBackendExitedException:
                    return new LocalRouteFailure(
                        "The local model stopped while answering. Try again; if it keeps stopping, choose a smaller model in Settings > AI.", false);
                // Each flattened inner exception is searched in turn. If none matches, the walk
                // continues down this exception's own InnerException.
                case AggregateException aggregate:
                    foreach (var inner in aggregate.Flatten().InnerExceptions)
                        if (Find(inner) is { } found)
                            return found;
                    break;
            }
        }
        return null;
    }
}
