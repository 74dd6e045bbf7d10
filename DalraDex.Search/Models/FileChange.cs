/*
 * Kinds of file-system change a change record can report.
 */
namespace DalraDex.Search.Models;

public enum FileChangeType
{
    Created,
    Modified,
    Deleted,
    Renamed
}
