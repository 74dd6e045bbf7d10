// A small replacement of the FastFind package, which no registry here serves: only the members Filer calls.
namespace FastFind.Models;

public enum FileChangeType
{
    Created,
    Modified,
    Deleted,
    Renamed,
}

public sealed class FileChangeEventArgs(string newPath, FileChangeType changeType) : EventArgs
{
    /// <summary>The path the change left: the new name of a renamed entry, the path of any other.</summary>
    public string NewPath { get; } = newPath;

    public FileChangeType ChangeType { get; } = changeType;
}
