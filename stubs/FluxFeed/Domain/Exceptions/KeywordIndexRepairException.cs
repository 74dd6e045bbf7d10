// A small replacement of the FluxFeed package, which no registry here serves: only the members Filer calls.
using FluxFeed.Interfaces;

namespace FluxFeed.Domain.Exceptions;

/// <summary>A keyword-index repair that failed part way; <see cref="Result"/> counts what was done.</summary>
public sealed class KeywordIndexRepairException : Exception
{
    public KeywordIndexRepairException(KeywordIndexRepairResult result, Exception inner)
        : base($"Keyword index repair failed after {result.EntriesRepaired} of {result.EntriesChecked} entries: {inner.Message}", inner)
    {
        Result = result;
    }

    public KeywordIndexRepairResult Result { get; }
}
