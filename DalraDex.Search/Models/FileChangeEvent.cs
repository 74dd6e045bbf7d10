namespace DalraDex.Search.Models;

/// <summary>
/// A filesystem change detected under the FileSearchService root.
/// </summary>
/// <param name="FullPath">Full path of the changed file.</param>
/// <param name="ChangeType">Type of change that occurred.</param>
/// <param name="DetectedAt">Time the change was detected.</param>
public sealed record class FileChangeEvent(
    string FullPath,
    FileChangeType ChangeType,
    DateTimeOffset DetectedAt);
