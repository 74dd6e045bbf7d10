namespace DalraDex.Rag.Services;

/// <summary>
/// Vault enqueue behavior for bulk operations.
/// </summary>
public sealed class VaultSyncOptions
{
    public bool AutoMemorize { get; init; }
    /// <summary>
    /// Starts as an empty list when the initializer gives no exclusions.
    /// </summary>
    public List<string> Exclude { get; init; } = [];
}
