using DalraDex.Agent.Config;
using DalraDex.IO;
using DalraDex.Wire;

namespace DalraDex.Agent.Tools;

/// <summary>
/// The agent's folder boundary. It is a rule set over paths. The only filesystem access is
/// resolving links and checking whether entries exist. The FolderAgent/MachineAgent split is
/// supplied through <see cref="From"/>.
/// </summary>
/// <remarks>
/// <para>
/// A FolderAgent receives a <see cref="AgentRoot">folder path</see> and may change only files
/// inside it and its subfolders. <see cref="NormalizeWritePath"/> enforces this before any
/// operation. A MachineAgent receives no box: <see cref="AgentRoot"/> is <see langword="null"/>
/// and <see cref="NormalizeWritePath"/> only normalizes the path.
/// </para>
/// <para>A file reached through a link that resolves outside the boundary is refused too.</para>
/// </remarks>
public sealed class FolderBoundary
{
    /// <summary>
    /// Null when there is no agent root or the id-addressed write set is empty; every scope check
    /// is then skipped.
    /// </summary>
    private readonly ItemWriteScope? _scope;
    private readonly RunHandOffTarget[] _handOffs;
    private readonly string[] _realRoots;
    /// <summary>
    /// Pairs each root's given full path, without a trailing separator, with each spelling the OS
    /// resolves it to. A root reached through no link adds no pair.
    /// </summary>
    private readonly (string Canonical, string Real)[] _rootSpellings;

    /// <summary>The root folder, or <see langword="null"/> for a MachineAgent.</summary>
    public string? AgentRoot { get; }

    /// <summary>Further writable roots. Inert while empty, which is the default.</summary>
    public IReadOnlyList<string> AdditionalWritableRoots { get; }

    /// <summary>Whether a root folder is bound, so reaching outside it means something.</summary>
    public bool IsEnforced => AgentRoot is not null;

    /// <summary>
    /// Binds <paramref name="agentRoot"/> and the writable extensions. The id-addressed write
    /// set (<paramref name="foreignWritePaths"/>, <paramref name="writeOnlyPaths"/>,
    /// <paramref name="itemPaths"/>) is handed to an <see cref="ItemWriteScope"/>. That scope is
    /// dropped when it holds nothing.
    /// </summary>
    /// <param name="writeOnlyPaths">
    /// The entries a write-only grant covers. They are checked by
    /// <see cref="NormalizeWritePath"/> and <see cref="WriteOnlyRefusal(string)"/>.
    /// </param>
    /// <param name="handOffTargets">
    /// The folders this run hands files to. A refused write that lands in one of them is
    /// explained as a hand-off instead of with the generic boundary message.
    /// </param>
    public FolderBoundary(
        string? agentRoot,
        IEnumerable<string>? additionalWritableRoots = null,
        IEnumerable<string>? foreignWritePaths = null,
        IEnumerable<string>? writeOnlyPaths = null,
        IEnumerable<string>? itemPaths = null,
        IEnumerable<RunHandOffTarget>? handOffTargets = null)
    {
        AgentRoot = agentRoot;
        // Copied once, so later changes to the caller's sequence do not move the boundary.
        AdditionalWritableRoots = additionalWritableRoots?.ToArray() ?? Array.Empty<string>();

        // The OS may spell a root differently through links (macOS: /tmp/ → /private/tmp/).
        // So every spelling it resolves to is recorded next to the root as it was given.
        var spellings = (agentRoot is null
            ? AdditionalWritableRoots
            : [agentRoot, .. AdditionalWritableRoots])
            .Where(root => !string.IsNullOrWhiteSpace(root))
            .SelectMany(root => RealSpellings(root).Select(
                real => (Canonical: Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar), Real: real)))
            .ToArray();
        _rootSpellings = spellings;
        // Deduplicated case-insensitively, because two roots may resolve to the same real folder.
        _realRoots = spellings.Select(pair => pair.Real).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

        // Blank folders are dropped, so matching a refused path never normalizes an empty folder.
        _handOffs = handOffTargets?.Where(t => !string.IsNullOrWhiteSpace(t.Folder)).ToArray() ?? [];

        _scope = agentRoot is not null ? new ItemWriteScope(agentRoot, foreignWritePaths, writeOnlyPaths, itemPaths) : null;
        // An empty scope counts as none, so write checks fall through to the root rules alone.
        if (_scope is { IsEmpty: true }) _scope = null;
    }

    /// <summary>
    /// The boundary of an agent spawned with <paramref name="environment"/>. It covers the agent
    /// folder, the working path as an extension, and the run's id-addressed write set.
    /// </summary>
    public static FolderBoundary From(AgentSpawnEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(environment);
        return new FolderBoundary(
            environment.AgentPath,
            environment.WorkingPath is { } p ? [p] : null,
            environment.ForeignWritePathList,
            environment.WriteOnlyPathList,
            environment.ItemPathList,
            environment.HandOffTargetList);
    }

    /// <summary>
    /// Validates that <paramref name="path"/> resolves to a location inside the agent's
    /// boundary. Returns the normalized path when legal. When <see cref="AgentRoot"/> is
    /// <see langword="null"/> the boundary is a MachineAgent (no folder box), and the
    /// normalized path is returned without further checks.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// The path resolves outside the boundary (or a link inside it does), or it names a
    /// protected location.
    /// </exception>
    public string NormalizeWritePath(string path)
    {
        // Normalization runs before the MachineAgent shortcut, so both kinds of agent get the same
        // spelling back.
        var canonical = PathHelper.NormalizePath(path);

        if (AgentRoot is null)
            return canonical;

        // First the lexical spelling, then the spelling with every link resolved.
        if (!IsWithinAnyRoot(canonical))
            throw Escape(path, canonical);

        var real = ResolveRealPath(canonical);
        // The second check runs only when resolution changed the spelling. Example:
        // /box/link/a.txt passes lexically, but if link points to /etc it resolves to /etc/a.txt
        // and is refused with that path. An I/O error leaves real equal to canonical, so only the
        // lexical check applies.
        if (!string.Equals(real, canonical, StringComparison.OrdinalIgnoreCase) && !IsWithinAnyRoot(real))
            throw Escape(path, real);

        // Classification is read at the root's given spelling. Both the written and the resolved
        // spelling are checked, so a link cannot change which paths are protected.
        var writableSpelling = Respell(canonical);
        // Respelling lets ContainingRoot find the root. Example: /private/tmp/box/.filer/x becomes
        // /tmp/box/.filer/x. Without it no root would contain the path, and IsAgentWritableInRoot
        // would pass it.
        var resolvedSpelling = Respell(real);
        if (!IsAgentWritableInRoot(writableSpelling) || !IsAgentWritableInRoot(resolvedSpelling))
            throw new InvalidOperationException(
                $"Access denied: '{path}' — '.filer/' is managed by Filer — its instructions, settings and rules cannot be written by a tool. Generated apps and other artifacts go under '.filer/artifacts/<name>/'; everything else belongs in the folder itself.");

        string? foreignRefusal;
        if (_scope is not null)
        {
            // Either spelling refused is enough. The lexical one is asked first, so its message is
            // the one reported.
            foreignRefusal = _scope.ForeignRefusal(writableSpelling) ?? _scope.ForeignRefusal(resolvedSpelling);
            if (foreignRefusal is not null)
                throw new InvalidOperationException(foreignRefusal);
        }

        // Unlike the foreign check, a write-only refusal needs both spellings refused.
        if (WriteOnlyRefusal(writableSpelling, resolvedSpelling) is { } writeOnlyRefusal)
            throw new InvalidOperationException(writeOnlyRefusal);

        // The lexical path is returned, not the resolved one, so the caller writes through the
        // path as given.
        return canonical;
    }

    /// <summary>
    /// The write-only refusal for <paramref name="path"/>, without throwing. It is
    /// <see langword="null"/> when nothing applies. It exists for callers that must check
    /// before a side effect is underway.
    /// </summary>
    public string? WriteOnlyRefusal(string path)
    {
        // No resolved spelling is passed, so the lexical path alone decides and links are not
        // followed.
        return WriteOnlyRefusal(PathHelper.NormalizePath(path), null);
    }

    private string? WriteOnlyRefusal(string canonical, string? real)
    {
        if (_scope is null)
            return null;

        // The lexical spelling decides first. When a resolved spelling is given, the refusal
        // stands only if that spelling is refused as well.
        var lexical = _scope.NotOwnRefusal(canonical);
        if (lexical is null || real is null)
            return lexical;

        // The lexical refusal is kept only when the resolved spelling is refused too; a link whose
        // target is allowed lifts it.
        return _scope.NotOwnRefusal(real) is not null ? lexical : null;
    }

    /// <summary>
    /// Whether <paramref name="canonical"/> (a root-resolved path) is legal to write.
    /// Applies the DotFilerPolicy under whichever root contains it: the agent root first,
    /// else the additional writable roots.
    /// </summary>
    private bool IsAgentWritableInRoot(string canonical)
    {
        var root = ContainingRoot(canonical);
        // A path under no root passes here. Escapes are refused earlier by IsWithinAnyRoot.
        // Example: root /box, path /box/.filer/rules gives ".filer/rules".
        return root is null || DotFilerPolicy.IsAgentWritable(Path.GetRelativePath(root, canonical));
    }

    /// <summary>
    /// The root that <paramref name="canonical"/> lies within, or <see langword="null"/> when
    /// it is under none.
    /// </summary>
    private string? ContainingRoot(string canonical)
    {
        // The agent root wins over a nested extra root. With agent /box and extra /box/work,
        // /box/work/.filer/x is judged as "work/.filer/x".
        if (AgentRoot is not null && IsWithin(canonical, AgentRoot))
            return Path.GetFullPath(AgentRoot);
        foreach (var extra in AdditionalWritableRoots)
            if (IsWithin(canonical, extra))
                return Path.GetFullPath(extra);
        return null;
    }

    /// <summary>
    /// Whether a path a <i>read</i> reached is inside the agent's read scope. Reading is wider
    /// than writing. It covers the boundary's roots, the agent folder's parent directory itself,
    /// and the entries directly inside that parent that are not directories. Sibling folders
    /// stay out. A link that resolves outside the scope is refused as well.
    /// </summary>
    public bool IsWithinReadScope(string path)
    {
        // A MachineAgent has no read limit.
        if (AgentRoot is null)
            return true;

        string canonical;
        try
        {
            canonical = PathHelper.NormalizePath(path);
        }
        catch
        {
            // An unrepresentable/invalid path is not a containment violation — the read
            // itself is the thing that will refuse it, with its own error.
            return true;
        }

        if (!IsInReadScopeCanonical(canonical))
            return false;

        var real = ResolveRealPath(canonical);
        if (!string.Equals(real, canonical, StringComparison.OrdinalIgnoreCase) && !IsInReadScopeCanonical(real))
            return false;

        return true;
    }

    private bool IsInReadScopeCanonical(string canonical)
    {
        if (IsWithinAnyRoot(canonical))
            return true;

        // Non-null: the only caller returns early when AgentRoot is null.
        var agentRoot = Path.GetFullPath(AgentRoot!).TrimEnd(Path.DirectorySeparatorChar);
        // The parent directory in every spelling of the agent root: the bound one and the ones
        // the system resolves it to.
        string[] parents = _rootSpellings
            .Where(pair => pair.Canonical.Equals(agentRoot, StringComparison.OrdinalIgnoreCase))
            .Select(pair => pair.Real)
            .Append(agentRoot)
            .Select(Path.GetDirectoryName)
            .Where(parent => !string.IsNullOrEmpty(parent))
            .Select(parent => parent!.TrimEnd(Path.DirectorySeparatorChar))
            .ToArray();
        // Empty only when the agent root and all its spellings are filesystem roots without a
        // parent.
        if (parents.Length == 0)
            return false;

        var candidate = canonical.TrimEnd(Path.DirectorySeparatorChar);

        // The parent folder itself is readable, for example to list it.
        if (parents.Any(parent => candidate.Equals(parent, StringComparison.OrdinalIgnoreCase)))
            return true;

        if (Path.GetDirectoryName(candidate) is not { } dirOfCandidate)
            return false;

        // One level deep, and only for entries that are not existing directories: a file next to
        // the agent folder is readable, a sibling folder is not.
        return parents.Any(parent =>
                   dirOfCandidate.TrimEnd(Path.DirectorySeparatorChar)
                       .Equals(parent, StringComparison.OrdinalIgnoreCase))
               && !System.IO.Directory.Exists(candidate);
    }

    /// <summary>
    /// Rewrites a root-resolved path from the OS's spelling (<c>/private/var/…</c> on macOS)
    /// to the root as given (<c>/var/…</c>). Otherwise the other spelling of the same bytes
    /// could change which paths are protected.
    /// </summary>
    private string Respell(string path)
    {
        // First matching pair wins. A path already under the given spelling is left alone. With
        // /tmp/box and /private/tmp/box, /private/tmp/box/a becomes /tmp/box/a, because the slice
        // keeps the leading separator.
        foreach (var (canonicalRoot, realRoot) in _rootSpellings)
        {
            if (!IsWithin(path, canonicalRoot) && IsWithin(path, realRoot))
                return canonicalRoot + path[realRoot.Length..];
        }
        return path;
    }

    private InvalidOperationException Escape(string path, string resolved)
    {
        // A path inside a folder this run hands files to gets an explanation pointing at the
        // hand-off instead of the generic boundary message.
        if (_handOffs.FirstOrDefault(t => IsWithin(resolved, PathHelper.NormalizePath(t.Folder))) is { } target)
            return new InvalidOperationException(
                $"Access denied: '{path}' is in the {target.Label} folder, which this run hands files to — a folder cannot write " +
                $"into another folder. To give it a file, call hand_off with the file's path{(_handOffs.Length > 1 ? " and to: \"" + target.Label + "\"" : "")}; " +
                "Filer moves it there and that folder's AI takes it from there.");

        return new InvalidOperationException(
            $"Access denied: '{path}' resolves to '{resolved}', which is outside this agent's " +
            $"folder boundary ('{AgentRoot}'). Write operations are restricted to the agent " +
            $"folder and its subfolders.{InFolderPathHint(resolved)}");
    }

    /// <summary>
    /// When the resolved path lies at least two levels inside the agent folder's parent, under
    /// a first-level entry that does not exist as a directory, the refusal carries the path as
    /// it would read inside the agent folder. Empty otherwise.
    /// </summary>
    private string InFolderPathHint(string resolved)
    {
        if (AgentRoot is null)
            return "";

        var agentRoot = Path.GetFullPath(AgentRoot).TrimEnd(Path.DirectorySeparatorChar);
        var parent = Path.GetDirectoryName(agentRoot);
        // Only paths under the agent folder's parent can be re-read as sitting inside the agent
        // folder.
        if (string.IsNullOrEmpty(parent) || !IsWithin(resolved, parent))
            return "";

        var relative = Path.GetRelativePath(parent, resolved);
        var parts = relative.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        // Fewer than two parts means the entry sits directly in the parent. An existing
        // first-level folder means the path names a real sibling, so no hint is given.
        if (parts.Length < 2 || parts[0] == ".." ||
            Directory.Exists(Path.Combine(parent, parts[0])))
            return "";

        // Example: agent /home/u/box, resolved /home/u/docs/a.txt, no /home/u/docs folder: the
        // hint is /home/u/box/docs/a.txt.
        return $" If you meant a folder inside this one, the path is '" +
               Path.Combine(agentRoot, relative) + "'.";
    }

    private bool IsWithinAnyRoot(string canonical)
    {
        if (AgentRoot is not null && IsWithin(canonical, AgentRoot))
            return true;

        foreach (var extra in AdditionalWritableRoots)
        {
            if (IsWithin(canonical, extra))
                return true;
        }

        // Under a root as the OS spells it (see `RealSpellings`): reaching a location through
        // a link changes the spelling, not the place.
        foreach (var real in _realRoots)
        {
            if (IsWithin(canonical, real))
                return true;
        }

        return false;
    }

    private static bool IsWithin(string canonical, string root)
    {
        // canonical is expected to be full already; only the root is normalized here.
        var canonicalRoot = Path.GetFullPath(root);
        var rootWithoutSep = canonicalRoot.TrimEnd(Path.DirectorySeparatorChar);
        // Ensure the root ends with a separator for prefix matching so a sibling sharing the
        // root's name as a prefix isn't incorrectly accepted.
        if (!canonicalRoot.EndsWith(Path.DirectorySeparatorChar))
            canonicalRoot += Path.DirectorySeparatorChar;

        // The comparison ignores case on every platform, so /Box and /box count as the same root.
        // The equality branch accepts the root itself.
        return canonical.StartsWith(canonicalRoot, StringComparison.OrdinalIgnoreCase)
               || canonical.Equals(rootWithoutSep, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Every further spelling <paramref name="root"/> is known by. It starts from the full path
    /// and resolves it again and again, yielding each new spelling, because one link may lead to
    /// another (<c>/tmp/ → /private/tmp/</c>). It stops at the first spelling that already is its
    /// own real location, and after a fixed number of hops in any case.
    /// </summary>
    private static IEnumerable<string> RealSpellings(string root)
    {
        // Caps the walk so a link cycle cannot loop forever; at most eight spellings are yielded.
        const int MaximumHops = 8;
        var spelling = Path.GetFullPath(root);
        for (var step = 0; step < MaximumHops; step++)
        {
            var next = ResolveRealPath(spelling);
            if (string.Equals(next, spelling, StringComparison.OrdinalIgnoreCase))
                yield break;
            // Yielded trimmed, to line up with the trimmed given spelling; the untrimmed value is
            // resolved next.
            yield return next.TrimEnd(Path.DirectorySeparatorChar);
            spelling = next;
        }
    }

    /// <summary>
    /// The path with every symbolic link along it resolved. <see cref="Path.GetFullPath(string)"/>
    /// does not do this. <see cref="PathHelper.NormalizePath"/> still does only the lexical pass;
    /// this second, resolving pass is used only for the boundary check. When no component of the
    /// path is a link, the path comes back unchanged.
    /// </summary>
    /// <returns>
    /// The resolved path, or <paramref name="canonical"/> itself on an I/O or access error.
    /// </returns>
    private static string ResolveRealPath(string canonical)
    {
        try
        {
            return ResolveRealPathCore(canonical);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return canonical;
        }
    }

    private static string ResolveRealPathCore(string path)
    {
        var parent = Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(parent))
            return path; // A filesystem root — nothing deeper to resolve.

        // Ancestors are resolved first, so a link anywhere up the path is followed before the last
        // name is looked up.
        var realParent = ResolveRealPathCore(parent);
        var candidate = Path.Combine(realParent, Path.GetFileName(path));

        // Directory is tested before file; an entry that is neither has nothing to resolve.
        FileSystemInfo? entry = Directory.Exists(candidate)
            ? new DirectoryInfo(candidate)
            : File.Exists(candidate)
                ? new FileInfo(candidate)
                : null;

        // A nonexistent final component has nothing to resolve (the write path's destination
        // usually doesn't exist yet) — resolution stops at the existing parent.
        return entry?.ResolveLinkTarget(returnFinalTarget: true)?.FullName ?? candidate;
    }
}
