using System.Collections.Concurrent;
using System.IO;

namespace DalraDex.Mcp.WorkingAgent.Delegation;

/// <summary>
/// The model's part of a hand-off: says which files go where, and the run acts.
/// </summary>
/// <remarks>
/// <para>
/// A hand-off is ONE answer: the employee names the file it is handing off and
/// which folder receives it. Every file must be on the list the target was
/// opened with, and <see cref="HandOffDelivery.Deliver"/> still refuses a path
/// outside the folder and a file already gone.
/// </para>
/// <para>
/// Only one window can be open on a folder at a time, and each file can be
/// handed off only once while it is open.
/// </para>
/// <para>
/// The employee gets back what was decided: where the file landed, or why it
/// did not move.
/// </para>
/// </remarks>
public sealed class HandOffOffers(HandOffDelivery? delivery = null)
{
    /// <summary>
    /// Moves each named file into the target's folder, under its whole
    /// name. No overwriting.
    /// </summary>
    public HandOffDelivery Delivery { get; } = delivery ?? new HandOffDelivery();

    /// <summary>
    /// A folder has at most one entry here, keyed the same way as Key, so "C:\f" and "c:\f\" share
    /// one window.
    /// </summary>
    private readonly ConcurrentDictionary<string, Window> _open = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A hint for a destination that looks like a plain subfolder name: such a
    /// file can be moved there with an ordinary move instead.
    /// </summary>
    private static string InFolderMoveHint(string folder, string to, string path)
    {
        // A hint is given only for a single plain name. Anything with a separator or drive colon,
        // and "." or "..", gets none.
        var name = to.Trim();
        if (name.Length == 0 || name is "." or ".." || name.IndexOfAny(['/', '\\', ':']) >= 0)
            return "";

        // Trailing separators are trimmed so that "a/b/" still yields "b" instead of an empty
        // name.
        var fileName = Path.GetFileName(path.TrimEnd('/', '\\'));
        if (string.IsNullOrEmpty(fileName))
            return "";

        return " If you meant a folder inside this one, move the file there with MoveFile: '" + Path.Combine(folder, name, fileName) + "'.";
    }

    /// <summary>Opens an offer window on a folder.</summary>
    /// <returns>The window, which owns the hand-off tool while it is open.</returns>
    /// <exception cref="InvalidOperationException">A window is already open on the same folder.</exception>
    public Window Open(string folder, IReadOnlyList<Target> targets)
    {
        var key = Key(folder);
        var window = new Window(this, key, Path.GetFullPath(folder), targets);
        // TryAdd is atomic: of two concurrent opens on one folder, exactly one throws.
        if (!_open.TryAdd(key, window))
            throw new InvalidOperationException("A hand-off offer is already open for '" + folder + "'.");
        return window;
    }

    /// <summary>
    /// Moves the given file into the named target; or says why it was not.
    /// </summary>
    /// <param name="to">The folder's name for it; blank only where there is one to choose from.</param>
    /// <remarks>
    /// The answer says what Filer did. A refusal covers a folder with no open
    /// window, a destination this folder does not hand to, a file it may not
    /// hand off, a file this run has already handed (an answer list may name
    /// one twice), and a move that failed.
    /// </remarks>
    public Outcome HandOff(string folder, string path, string? to)
    {
        if (!_open.TryGetValue(Key(folder), out var window))
            return Refused("This folder has no hand-off to make in this run. Leave the file where it is or handle it with the folder's own rules.");

        if (string.IsNullOrWhiteSpace(path))
            return Refused("Give the path of the file to hand off.");

        Target? target;
        if (string.IsNullOrWhiteSpace(to))
        {
            // A blank destination is accepted only when there is exactly one target. With no
            // targets, it is refused with an empty list.
            if (window.Targets.Count != 1)
                return Refused("Say which folder to hand it to: " + string.Join(", ", window.Targets.Select(t => t.Label)) + ".");

            target = window.Targets[0];
        }
        else
        {
            // If several targets fit the name, the first one in Targets order wins.
            target = window.Targets.FirstOrDefault(t => Names(t, to));
            if (target is null)
                return Refused(
                    $"'{to}' is not a folder this folder hands files to. It hands files to: " + string.Join(", ", window.Targets.Select(t => t.Label)) + "."
                    + InFolderMoveHint(window.Folder, to, path));
        }

        string source;
        try
        {
            // A relative path resolves against the window's folder, not the process's current
            // directory.
            source = Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(window.Folder, path));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return Refused($"'{path}' is not a usable path: {ex.Message}");
        }

        // The path must resolve to one of the target's absolute paths exactly, apart from casing.
        // The file name alone is not enough.
        if (!target.Files.Contains(source, StringComparer.OrdinalIgnoreCase))
            return Refused(
                $"'{Path.GetFileName(source)}' is not one of the files this run may hand to {target.Label}. " +
                $"Those are: {string.Join(", ", target.Files.Select(Path.GetFileName))}.");

        // The file is claimed before the move, so two concurrent calls for the same file cannot
        // both deliver it.
        if (!window.TryTake(source))
            return Refused($"'{Path.GetFileName(source)}' was already handed off in this run.");

        var handedRelative = Path.GetRelativePath(window.Folder, source);
        var delivery = Delivery.Deliver(window.Folder, [handedRelative], target.TargetFolder);
        // A failed delivery releases the claim, so the same file can be tried again in this run.
        if (delivery.Delivered.Count == 0)
        {
            window.Release(source);
            // Only one path was given, so the first reason is the only one. None exists when the
            // path named a directory, which Deliver skips silently.
            var why = delivery.NotDelivered.Count > 0 ? delivery.NotDelivered[0].Reason : "Nothing was there to hand over.";
            return Refused($"'{Path.GetFileName(source)}' could not be handed to {target.Label}: {why}");
        }

        // Delivered[0] can differ from the source name, for example "a (2).txt" after a collision.
        window.Record(new Handed(target.RuleId, target.TargetFolder, source, delivery.Delivered[0]));
        // HandedTo is the label of the folder the file was handed to;
        // NewPath is where the file now is.
        return new Outcome(true, target.Label, delivery.Delivered[0], null);
    }

    /// <summary>Whether a model's name for a hand-off destination means this one.</summary>
    /// <remarks>Its label from the list the run told it, or its folder or folder's name.</remarks>
    private static bool Names(Target target, string to)
    {
        // Backslashes and trailing slashes are normalized, so "Inbox\" matches "Inbox".
        string Plain(string path) => path.Trim().Replace('\\', '/').TrimEnd('/');
        var named = Plain(to);
        var folder = Plain(target.TargetFolder);
        // The middle test compares against the last segment: "C:/Docs/Inbox" gives "Inbox". With
        // no '/', the index -1 + 1 = 0 yields the whole string.
        return string.Equals(named, Plain(target.Label), StringComparison.OrdinalIgnoreCase)
            || string.Equals(named, folder[(folder.LastIndexOf('/') + 1)..], StringComparison.OrdinalIgnoreCase)
            || string.Equals(named, folder, StringComparison.OrdinalIgnoreCase);
    }

    private static Outcome Refused(string why) => new(false, null, null, why);

    private static string Key(string folder) =>
        Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>One folder a rule hands a named pool of files off to.</summary>
    /// <param name="RuleId">The rule the hand-off is declared by.</param>
    /// <param name="TargetFolder">Where the files land.</param>
    /// <param name="Label">How the tool description names the folder.</param>
    /// <param name="Selects">What belongs there: the declaration's own words, shown as the reason.</param>
    /// <param name="Files">The absolute paths the answer may name.</param>
    public sealed record Target(
        string RuleId,
        string TargetFolder,
        string Label,
        string Selects,
        IReadOnlyList<string> Files);

    /// <summary>One file that did leave for its destination.</summary>
    public sealed record Handed(string RuleId, string TargetFolder, string Source, string Delivered);

    /// <summary>
    /// What the tool answers: what Filer did with the file.
    /// </summary>
    /// <param name="Success">
    /// The hand-off was made. False when nothing was handed: no window open
    /// on the folder, a destination the folder does not hand to, a file this
    /// run may not hand off, or a move that failed. <see cref="Error"/> says which.
    /// </param>
    /// <param name="HandedTo">The label of the folder the file was handed to.</param>
    /// <param name="NewPath">Where the file now is.</param>
    /// <param name="Error">Why Filer did not make the hand-off.</param>
    public sealed record Outcome(
        bool Success,
        string? HandedTo,
        string? NewPath,
        string? Error);

    /// <summary>An open offer: the folder, the documents offered, and what the run has seen done.</summary>
    /// <remarks>
    /// Single use: disposing it closes the offer, and the next run on the
    /// folder opens its own.
    /// </remarks>
    public sealed class Window : IDisposable
    {
        private readonly HandOffOffers _owner;
        private readonly string _key;
        private readonly ConcurrentQueue<Handed> _handed = [];
        /// <summary>
        /// A HashSet is not thread-safe, so every access goes through the lock in TryTake and
        /// Release.
        /// </summary>
        private readonly HashSet<string> _taken = new(StringComparer.OrdinalIgnoreCase);

        internal Window(HandOffOffers owner, string key, string folder, IReadOnlyList<Target> targets)
        {
            _owner = owner;
            _key = key;
            Folder = folder;
            Targets = targets;
        }

        /// <summary>The folder the offer is open on.</summary>
        public string Folder { get; }

        /// <summary>The destinations, in the order the worker named them.</summary>
        public IReadOnlyList<Target> Targets { get; }

        /// <summary>What this run has handed off so far.</summary>
        public IReadOnlyList<Handed> HandedFiles => [.. _handed];

        internal bool TryTake(string source)
        {
            lock (_taken)
                return _taken.Add(source);
        }

        internal void Release(string source)
        {
            lock (_taken)
                _taken.Remove(source);
        }

        internal void Record(Handed handed)
        {
            _handed.Enqueue(handed);
        }

        /// <summary>Closes the offer: the next run on this folder may open one.</summary>
        public void Dispose()
        {
            // The pair overload removes the entry only if it still maps to this window. A second
            // Dispose, or a stale window, never closes another run's offer.
            _owner._open.TryRemove(new KeyValuePair<string, Window>(_key, this));
        }
    }
}
