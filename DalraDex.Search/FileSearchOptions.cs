using Microsoft.Extensions.Configuration;

namespace DalraDex.Search;

/// <summary>
/// File search configuration. Binds to the FileSearch section in appsettings.json.
/// </summary>
public sealed class FileSearchOptions
{
    /// <summary>
    /// Indexing switches and thresholds, from FileSearch:Indexing.
    /// </summary>
    [ConfigurationKeyName("Indexing")]
    public FileSearchIndexingOptions IndexingOptions { get; set; } = new();
}
