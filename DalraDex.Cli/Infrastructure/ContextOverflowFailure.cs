using System.Globalization;
using IronHive.Abstractions.Exceptions;
using LMSupply.Exceptions;

namespace DalraDex.Cli.Infrastructure;

/// <summary>
/// The human-meaningful clauses of a context-window overflow.
/// </summary>
/// <remarks>
/// <para>
/// A refusal that names <i>the model's ceiling</i> tells the user what limit was hit and how to get
/// past it. The technical frame is sanitized away; a user who hit a ceiling reads only these clauses.
/// </para>
/// </remarks>
internal readonly record struct ContextOverflowFailure(int? RequestTokens, int? ContextWindow)
{
    /// <summary>
    /// Finds a parsed overflow anywhere in the exception graph, and says nothing when there is none.
    /// </summary>
    public static ContextOverflowFailure? Find(Exception? ex)
    {
        for (var current = ex; current is not null; current = current.InnerException)
        {
            switch (current)
            {
                case ContextOverflowException eOverflow:
                    return new ContextOverflowFailure(eOverflow.RequestTokens, eOverflow.ContextWindow);
                case ContextLengthExceededException eLimit:
                    return new ContextOverflowFailure(eLimit.TokenCount, eLimit.MaxContextLength > 0 ? eLimit.MaxContextLength : null);
                case AggregateException aggregate:
                    foreach (var inner in aggregate.Flatten().InnerExceptions)
                        if (Find(inner) is { } found)
                            return found;
                    break;
            }
        }
        return null;
    }

    /// <summary>The clause the user reads in place of the transport's own words.</summary>
    public string UserMessage
    {
        get
        {
            // A ceiling below the product's own floor is fixable by asking for more context, and
            // saying so is the whole point of reporting it.
            if (ContextWindow is { } w && w < 8192)
            {
                return $"This model is running with room for only {Thousands(w)} tokens, and Filer needs at least {Thousands(8192)} to work. "
                    + "Choose a model with a larger context in Settings > AI, or free up GPU memory so the model can load with more.";
            }

            return RequestTokens is { } used && ContextWindow is { } window
                ? $"This is too long for the model to read in one go (about {Thousands(used)} tokens; it can take {Thousands(window)}). Split long documents into smaller parts, or choose a model with a larger context in Settings > AI."
                : ContextWindow is { } onlyWindow
                    ? $"This is too long for the model to read in one go (it can take {Thousands(onlyWindow)} tokens). Split long documents into smaller parts, or choose a model with a larger context in Settings > AI."
                    : "This is too long for the model to read in one go. Split long documents into smaller parts, or choose a model with a larger context in Settings > AI.";
        }
    }

    // "65,536" rather than "65536" — thousands groups for a person.
    private static string Thousands(int n) => n.ToString("N0", CultureInfo.InvariantCulture);
}
