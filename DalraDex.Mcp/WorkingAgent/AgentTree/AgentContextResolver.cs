/*
 * Walks from the given folder up through its ancestors, recording each directory that holds a
 * .filer/AGENTS.md, then reverses that list so the outermost ancestor comes first. When requested,
 * the global document goes at the top if it is not blank. Each folder's document follows under a
 * header, and only the starting folder's own document is marked as current. IO and access errors
 * are logged and that folder is skipped, and blank documents are left out. The result pairs the
 * joined text with the sources that actually contributed.
 */
using System.Text;
using Microsoft.Extensions.Logging;

namespace DalraDex.Mcp.WorkingAgent.AgentTree;

/// <summary>
/// Builds the instruction context for a folder: the global AGENTS.md (optional)
/// followed by every <c>.filer/AGENTS.md</c> from the outermost ancestor down to
/// the folder itself. Only the folder's own document carries the
/// <see cref="CurrentFolderHeaderPrefix"/> header; ancestors are labeled as inherited.
/// </summary>
public sealed partial class AgentContextResolver
{
    public const string CurrentFolderHeaderPrefix = "# Current folder: ";

    private readonly ILogger<AgentContextResolver>? _logger;

    public AgentContextResolver(ILogger<AgentContextResolver>? logger = null)
    {
        _logger = logger;
    }

    public async Task<ResolvedAgentContext> ResolveAsync(
        string folderPath, bool includeGlobal = true, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folderPath);

        // Resolving to an absolute path here lets the upward walk and the later leaf comparison
        // work on the same string; a relative input is resolved against the process's current
        // directory.
        var fullPath = Path.GetFullPath(folderPath);
        var chain = new List<string>();
        var current = fullPath;
        // The walk stops at the filesystem root, where GetParent returns null, or at a directory
        // that does not exist. A missing start folder therefore yields an empty chain, though the
        // global document can still appear.
        while (!string.IsNullOrEmpty(current) && Directory.Exists(current))
        {
            ct.ThrowIfCancellationRequested();
            var agentsMd = Path.Combine(current, ".filer", "AGENTS.md");
            if (File.Exists(agentsMd))
            {
                chain.Add(current);
            }

            var parent = Directory.GetParent(current);
            if (parent is null)
            {
                break;
            }

            current = parent.FullName;
        }

        // Outermost ancestor first.
        chain.Reverse();

        var sources = new List<string>();
        var sb = new StringBuilder();
        if (includeGlobal)
        {
            var global = await DotFilerManager.ReadGlobalAgentsMdAsync(ct);
            if (!string.IsNullOrWhiteSpace(global))
            {
                sb.AppendLine("# Inherited from global AGENTS.md (~/.filer/AGENTS.md)");
                sb.AppendLine();
                sb.AppendLine(global.TrimEnd());
                sb.AppendLine();
                sources.Add("<global>");
            }
        }

        for (var i = 0; i < chain.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var folder = chain[i];
            // The leaf is found by ordinal equality with fullPath, so the current-folder header
            // appears only when the starting folder has its own AGENTS.md.
            var isLeaf = string.Equals(folder, fullPath, StringComparison.Ordinal);
            string content;
            try
            {
                content = await DotFilerManager.ReadAgentsMdAsync(folder, ct);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The logger is optional, so without one a read failure is skipped silently.
                if (_logger is not null)
                {
                    LogReadFailed(_logger, ex, folder);
                }

                continue;
            }

            if (!string.IsNullOrWhiteSpace(content))
            {
                var header = isLeaf
                    ? CurrentFolderHeaderPrefix + folder + "/.filer/AGENTS.md"
                    : "# Inherited from " + folder + "/.filer/AGENTS.md";
                sb.AppendLine(header);
                sb.AppendLine();
                sb.AppendLine(content.TrimEnd());
                sb.AppendLine();
                sources.Add(folder);
            }
        }

        // Trailing blank lines are trimmed and one newline is added back. When nothing was
        // appended, the text is empty and sources is an empty list.
        return new ResolvedAgentContext(
            sb.ToString().TrimEnd() + (sb.Length > 0 ? "\n" : string.Empty),
            sources);
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "AgentContextResolver: failed to read AGENTS.md for {Folder}")]
    private static partial void LogReadFailed(ILogger logger, Exception ex, string folder);
}
