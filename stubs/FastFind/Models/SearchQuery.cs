// A small replacement of the FastFind package, which no registry here serves: only the members Filer calls.
namespace FastFind.Models;

/// <summary>
/// What to look for in the index. <see cref="SearchText"/> is a substring, a glob when it holds
/// <c>*</c> or <c>?</c>, or a regular expression with <see cref="UseRegex"/>; empty matches every entry
/// of the scope, and is refused without one.
/// </summary>
public sealed class SearchQuery
{
    public string SearchText { get; set; } = "";
    public bool UseRegex { get; set; }
    public bool CaseSensitive { get; set; }
    public bool SearchFileNameOnly { get; set; } = true;
    public bool IncludeFiles { get; set; } = true;
    public bool IncludeDirectories { get; set; }
    public bool IncludeSubdirectories { get; set; } = true;

    /// <summary>When false, hidden entries the index holds are left out.</summary>
    public bool IncludeHidden { get; set; } = true;

    public int MaxResults { get; set; } = int.MaxValue;
    public long? MinSize { get; set; }
    public long? MaxSize { get; set; }

    /// <summary>Directories to search under; when empty, <see cref="BasePath"/>; when that is empty too, the whole index.</summary>
    public List<string> SearchLocations { get; set; } = [];

    public string? BasePath { get; set; }

    /// <summary>Comma-separated extensions, each with or without its leading dot.</summary>
    public string? ExtensionFilter { get; set; }

    public DateTime? MinModifiedDate { get; set; }
    public DateTime? MaxModifiedDate { get; set; }
}
