namespace DalraDex.Mcp.WorkingAgent.AgentTree;

/// <summary>What <see cref="AgentTreeDiscoveryService.DiscoverAsync"/> walks.</summary>
public sealed class AgentTreeDiscoveryOptions
{
    public required string RootPath { get; init; }

    /// <summary>How many folder levels below the root are walked.</summary>
    public int MaxDepth { get; init; } = 10;

    /// <summary>Whether symbolic links and junctions to folders are walked into.</summary>
    public bool FollowSymlinks { get; init; }

    /// <summary>Whether branches with no Filer folder anywhere below are left out.</summary>
    public bool PruneEmpty { get; init; } = true;
}

/// <summary>One folder of the tree: a Filer folder when it holds <c>.filer/</c>, with its agent when one is registered.</summary>
public sealed record AgentTreeNode(
    string Path,
    string Name,
    bool HasDotFiler,
    string? AgentId,
    string? Status,
    IReadOnlyList<AgentTreeNode> Children);

/// <summary>
/// The Filer folders under a root, as a tree: which folders carry <c>.filer/</c> and which of
/// them are registered agents, so the UI can show nested agents and the folders between them.
/// </summary>
public sealed class AgentTreeDiscoveryService(WorkingAgentStore store)
{
    /// <summary>The tree under <see cref="AgentTreeDiscoveryOptions.RootPath"/>, or <c>null</c> when it does not exist.</summary>
    public async Task<AgentTreeNode?> DiscoverAsync(AgentTreeDiscoveryOptions options, CancellationToken ct = default)
    {
        var root = Path.GetFullPath(options.RootPath);
        if (!Directory.Exists(root))
            return null;
        var agents = (await store.GetAllAgentsAsync(ct))
            .GroupBy(a => Path.GetFullPath(a.FolderPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        return Walk(new DirectoryInfo(root), 0, options, agents, ct)
               ?? Node(new DirectoryInfo(root), agents, []);
    }

    private static AgentTreeNode? Walk(DirectoryInfo dir, int depth, AgentTreeDiscoveryOptions options,
        Dictionary<string, WorkingAgentEntry> agents, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var children = new List<AgentTreeNode>();
        if (depth < options.MaxDepth)
        {
            IEnumerable<DirectoryInfo> subdirs;
            try
            {
                subdirs = dir.EnumerateDirectories().OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                subdirs = [];
            }
            foreach (var sub in subdirs)
            {
                if (string.Equals(sub.Name, DotFilerManager.DotFilerDir, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!options.FollowSymlinks && sub.LinkTarget is not null)
                    continue;
                if (Walk(sub, depth + 1, options, agents, ct) is { } child)
                    children.Add(child);
            }
        }
        var node = Node(dir, agents, children);
        return options.PruneEmpty && !node.HasDotFiler && node.AgentId is null && children.Count == 0 ? null : node;
    }

    private static AgentTreeNode Node(DirectoryInfo dir, Dictionary<string, WorkingAgentEntry> agents, List<AgentTreeNode> children)
    {
        var path = dir.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        agents.TryGetValue(path, out var agent);
        return new AgentTreeNode(path, dir.Name, DotFilerManager.Exists(path), agent?.Id, agent?.Status.ToString(), children);
    }
}
