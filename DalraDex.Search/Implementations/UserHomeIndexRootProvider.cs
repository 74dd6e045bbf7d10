/*
 * Supplies the default index roots as one drive: the drive holding the user profile folder.
 */
namespace DalraDex.Search.Implementations;

/// <summary>
/// Default <see cref="IIndexRootProvider"/> — resolves the user-home drive.
/// </summary>
public sealed class UserHomeIndexRootProvider : IIndexRootProvider
{
    public Task<IndexRoots> GetRootsAsync(CancellationToken ct = default)
    {
        // Any platform other than Windows gets an empty root set.
        if (!OperatingSystem.IsWindows())
            return Task.FromResult(IndexRoots.Empty);

        // If no drive letter can be read from the profile path, the result is also empty.
        return IndexRootHelpers.TryGetDriveLetter(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), out var drive)
            ? Task.FromResult(new IndexRoots([drive], []))
            : Task.FromResult(IndexRoots.Empty);
    }
}
