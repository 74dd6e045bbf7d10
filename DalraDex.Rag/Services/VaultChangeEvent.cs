namespace DalraDex.Rag.Services;

/// <summary>
/// One vault change published on <see cref="VaultChangeBus"/>: <c>memorized</c>, <c>unmemorized</c>,
/// <c>stuck_reconciled</c> or <c>keyword_index_repaired</c>, with the file it concerns when there is one.
/// </summary>
public sealed record VaultChangeEvent(string Kind, string? Path);
