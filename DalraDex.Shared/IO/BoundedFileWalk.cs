using System.Diagnostics;
using System.Globalization;

namespace DalraDex.IO;

/// <summary>
/// A directory walk with a budget: it stops after <c>maxEntries</c> entries or once its duration
/// has passed, and says which bound stopped it. Shallow entries come first, links to directories
/// are listed but not entered, and unreadable folders are passed over.
/// </summary>
public sealed class BoundedFileWalk
{
    /// <summary>
    /// AttributesToSkip = 0 lists hidden and system entries too, which the default options would
    /// skip. Recursion is off because the walk queues folders itself.
    /// </summary>
    private static readonly EnumerationOptions Listing = new()
    {
        AttributesToSkip = 0,
        IgnoreInaccessible = true,
        RecurseSubdirectories = false,
    };

    private readonly int _maxEntries;
    private readonly TimeSpan _duration;
    private readonly CancellationToken _cancellationToken;

    /// <summary>One entry the walk reached.</summary>
    /// <param name="FullPath">Its full path.</param>
    /// <param name="RelativePath">Its path relative to the walk's root.</param>
    /// <param name="IsDirectory">Whether it is a directory.</param>
    /// <param name="Length">Its size in bytes; 0 for a directory.</param>
    public sealed record Entry(string FullPath, string RelativePath, bool IsDirectory, long Length);

    public BoundedFileWalk(int maxEntries, TimeSpan duration, CancellationToken cancellationToken = default)
    {
        _maxEntries = maxEntries;
        _duration = duration;
        _cancellationToken = cancellationToken;
    }

    /// <summary>Entries the walk has looked at so far, skipped ones included.</summary>
    public int Visited { get; private set; }

    /// <summary>The bound that stopped the walk early, in words; <c>null</c> when it ran to the end.</summary>
    public string? StoppedBecause { get; private set; }

    /// <summary>
    /// The entries under <paramref name="root"/>, its subfolders too when <paramref name="recursive"/>.
    /// An entry whose relative path <paramref name="skip"/> accepts is left out and not entered.
    /// </summary>
    /// <exception cref="OperationCanceledException">The walk's token was cancelled.</exception>
    public IEnumerable<Entry> Entries(string root, bool recursive, Func<string, bool>? skip = null)
    {
        var rootFull = Path.GetFullPath(root);
        var clock = Stopwatch.StartNew();
        // A queue gives breadth-first order, so shallow entries come before deep ones.
        var pending = new Queue<DirectoryInfo>();
        pending.Enqueue(new DirectoryInfo(rootFull));

        while (pending.Count > 0)
        {
            var directory = pending.Dequeue();
            IEnumerable<FileSystemInfo> children;
            // An unreadable or vanished folder is passed over and the walk goes on.
            try
            {
                children = directory.EnumerateFileSystemInfos("*", Listing);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            foreach (var child in children)
            {
                // Cancellation throws and leaves StoppedBecause unset; only the two bounds set it.
                _cancellationToken.ThrowIfCancellationRequested();
                // Bounds are checked before each next entry. A walk with exactly maxEntries
                // entries therefore ends normally with StoppedBecause null. A maxEntries of 0
                // stops at the first entry.
                if (Visited >= _maxEntries)
                {
                    // E.g. 10000 gives "10,000 entries", the same in every culture.
                    StoppedBecause = _maxEntries.ToString("N0", CultureInfo.InvariantCulture) + " entries";
                    yield break;
                }

                if (clock.Elapsed > _duration)
                {
                    // E.g. a 90-second duration gives "90 seconds".
                    StoppedBecause = _duration.TotalSeconds.ToString("0", CultureInfo.InvariantCulture) + " seconds";
                    yield break;
                }

                // Counted before the skip test, so skipped entries count toward maxEntries.
                Visited++;
                var relative = Path.GetRelativePath(rootFull, child.FullName);
                // A skipped directory is never queued, so nothing under it is walked.
                if (skip?.Invoke(relative) == true)
                    continue;

                if (child is DirectoryInfo folder)
                {
                    // Reparse points such as symlinks and junctions are listed but never entered,
                    // which keeps link cycles from looping the walk.
                    if (recursive && !folder.Attributes.HasFlag(FileAttributes.ReparsePoint))
                        pending.Enqueue(folder);
                    yield return new Entry(child.FullName, relative, true, 0);
                }
                else
                {
                    yield return new Entry(child.FullName, relative, false, ((FileInfo)child).Length);
                }
            }
        }
    }
}
