using DalraDex.Llm;
using IronHive.Abstractions.Http;
using LMSupply.Exceptions;

namespace DalraDex.Cli.Infrastructure;

/// <summary>
/// The gateway's failure classes with Filer's own failures named first: a provider that stayed silent past its
/// first-event budget is a timeout (so the next provider is tried), a local prompt too long for the model is a
/// context overflow. Everything else is classified by <paramref name="inner"/>.
/// </summary>
public sealed class FilerErrorClassifier(IErrorClassifier inner) : IErrorClassifier
{
    public ErrorClassification Classify(Exception exception)
    {
        // Walks the inner-exception chain, so these failures are still recognised when another
        // layer wraps them; the outermost match wins.
        for (var current = exception; current is not null; current = current.InnerException)
        {
            switch (current)
            {
                case ProviderSilentException:
                    return ErrorClassification.Timeout;
                case ContextLengthExceededException:
                    return ErrorClassification.ContextOverflow;
                case FilerModelNotAvailableException:
                    return ErrorClassification.Fatal;
            }
        }
        // Reached only when nothing in the chain matches, and given the original outer exception.
        return inner.Classify(exception);
    }
}
