// A small replacement of the FastFind package, which no registry here serves: only the members Filer calls.
namespace FastFind.Models;

public sealed class SearchResult
{
    public bool HasError { get; init; }
    public string? ErrorMessage { get; init; }
    public IAsyncEnumerable<FastFileItem> Files { get; init; } = AsyncEnumerable.Empty<FastFileItem>();
}

/// <summary>One indexed file or directory.</summary>
public sealed record FastFileItem(string FullPath, string Name, long Size, DateTime ModifiedTime, bool IsDirectory)
{
    internal bool IsHidden { get; init; }
}
