/*
 * Tests three file helpers inside a temp folder made for each test: whole-file atomic replacement,
 * moving into the freedesktop trash, and retrying file operations. The trash test points
 * XDG_DATA_HOME at the temp folder and puts the old value back afterward.
 */
using DesktopHost.Files;

namespace DesktopHost.Tests;

public sealed class FilesTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, removed in
    /// Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("filer-files-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task AtomicFile_replaces_whole_and_keeps_the_old_content_when_a_write_fails()
    {
        var path = Path.Combine(_dir, "state.json");
        // Reading a missing file, even in a missing folder, gives null rather than throwing.
        Assert.Null(AtomicFile.ReadAllTextSharedIfExists(path));
        Assert.Null(await AtomicFile.ReadAllTextSharedIfExistsAsync(Path.Combine(_dir, "missing", "x.json")));

        AtomicFile.WriteAllText(path, "{\"v\":1}");
        // A reader holding the file open does not stop the replacement, and keeps reading what it opened.
        using (var reader = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            await AtomicFile.WriteAllTextAsync(path, "{\"v\":2}");
        }
        Assert.Equal("{\"v\":2}", AtomicFile.ReadAllTextShared(path));

        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        // A write cancelled before it begins throws and keeps the old content, and the listing
        // shows no extra file left beside the target.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => AtomicFile.WriteAllTextAsync(path, "{\"v\":3}", cancelled.Token));
        Assert.Equal("{\"v\":2}", await AtomicFile.ReadAllTextSharedAsync(path));
        Assert.Equal(["state.json"], Directory.GetFiles(_dir).Select(Path.GetFileName));
    }

    [Fact]
    public void Trash_moves_into_the_freedesktop_trash_under_XDG_DATA_HOME()
    {
        var data = Path.Combine(_dir, "data");
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        try
        {
            // Two files of the same name from different folders: the second gets .2 before its
            // extension in the trash, and its trashinfo records the original folder with spaces
            // written as %20.
            var first = Path.Combine(_dir, "my notes.txt");
            File.WriteAllText(first, "one");
            Trash.Move(first);
            var folder = Path.Combine(_dir, "sub");
            Directory.CreateDirectory(folder);
            var second = Path.Combine(folder, "my notes.txt");
            File.WriteAllText(second, "two");
            Trash.Move(second);

            Assert.False(File.Exists(first));
            Assert.Equal("one", File.ReadAllText(Path.Combine(data, "Trash", "files", "my notes.txt")));
            Assert.Equal("two", File.ReadAllText(Path.Combine(data, "Trash", "files", "my notes.2.txt")));
            var info = File.ReadAllText(Path.Combine(data, "Trash", "info", "my notes.2.txt.trashinfo"));
            Assert.StartsWith("[Trash Info]\nPath=" + folder.Replace(" ", "%20") + "/my%20notes.txt\nDeletionDate=", info);

            // Moving a file that is already gone throws FileNotFoundException, and a relative path
            // is rejected with ArgumentException.
            Assert.Throws<FileNotFoundException>(() => Trash.Move(first));
            Assert.Throws<ArgumentException>(() => Trash.Move("relative.txt"));
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous); }
    }

    [Fact]
    public void FileRetry_gives_up_after_its_patience_and_TryDelete_reports_instead_of_throwing()
    {
        var source = Path.Combine(_dir, "a.txt");
        var target = Path.Combine(_dir, "b.txt");
        File.WriteAllText(source, "a");
        File.WriteAllText(target, "b");
        // The assertions below expect the failing move to keep retrying for at least 250 ms, near
        // the 300 ms first argument, and to give up well within 5 s.
        var options = new FileRetryOptions(TimeSpan.FromMilliseconds(300), TimeSpan.FromMilliseconds(50), TimeSpan.FromMilliseconds(100));

        var started = System.Diagnostics.Stopwatch.StartNew();
        // The move fails because the target exists and overwrite is false, and the target keeps
        // its content.
        Assert.Throws<IOException>(() => FileRetry.MoveFile(source, target, overwrite: false, options: options));
        Assert.InRange(started.Elapsed, TimeSpan.FromMilliseconds(250), TimeSpan.FromSeconds(5));
        Assert.Equal("b", File.ReadAllText(target));

        var busy = Path.Combine(_dir, "busy");
        Directory.CreateDirectory(Path.Combine(busy, "inner"));
        // A non-recursive delete of a folder holding a subfolder reports false instead of
        // throwing; the recursive default succeeds.
        Assert.False(FileRetry.TryDeleteDirectory(busy, recursive: false));
        Assert.True(FileRetry.TryDeleteDirectory(busy));
    }
}
