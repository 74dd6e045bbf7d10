// A small replacement of the Flux.Abstractions package, which no registry here serves: only the members Filer uses.
namespace Flux.Abstractions;

/// <summary>A completion that stopped at its token limit: the text is partial, not a finished answer.</summary>
public class TextCompletionTruncatedException : Exception
{
    public TextCompletionTruncatedException(string message)
        : base(message)
    {
    }
}
