// A small replacement of the FluxIndex package, which no registry here serves: only the members Filer calls.
namespace FluxIndex.Core.Application.Interfaces;

/// <summary>The keyword (full-text) index over stored chunks.</summary>
public interface IKeywordSearchService
{
    /// <summary>The terms the index splits <paramref name="text"/> into (lower case letter/digit runs).</summary>
    IEnumerable<string> Tokenize(string text);

    /// <summary>For each term, the number of indexed documents holding it.</summary>
    Task<IReadOnlyDictionary<string, int>> GetDocumentFrequenciesAsync(IEnumerable<string> terms, CancellationToken cancellationToken = default);
}
