namespace DalraDex.Search;

/// <summary>
/// Provides the set of drives the indexer walks and watches. Inject a custom
/// implementation to replace the default user-home scope (e.g. narrower folder
/// allowlists, a permission-filtered root set, or a test fixture).
/// </summary>
public interface IIndexRootProvider
{
    /// <summary>
    /// Returns the drives to walk and watch; the default yields IndexRoots.Empty when none resolve.
    /// </summary>
    Task<IndexRoots> GetRootsAsync(CancellationToken ct = default);
}
