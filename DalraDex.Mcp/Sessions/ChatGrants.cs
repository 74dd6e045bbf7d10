using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO;
using DalraDex.Mcp.WorkingAgent;
using DalraDex.Security;

namespace DalraDex.Mcp.Sessions;

/// <summary>
/// What the operator has standing answers for in one chat, from the "don't ask again" an
/// Allow can carry. Kinds of act are keyed on the terms the permission prompt
/// already uses; the answers are held here and the rule that turns one into an allowance is
/// <see cref="Covers"/>.
/// </summary>
/// <remarks>
/// Software Architecture: This is a PATTERN — it carries no Roslyn syntax. A
/// grant speaks for the folder a chat works in; a command's grant is held under its concrete
/// shape, apart from the per-kind grants, so no kind name reaches a command. Grants live in
/// memory and die with the chat.
/// </remarks>
public sealed class ChatGrants
{
    /// <summary>Every kind of act a grant can speak for — the permission prompt's own terms.</summary>
    public static readonly IReadOnlyList<string> Kinds = ["create", "modify", "delete"];

    // Kind -> grant.
    private readonly ConcurrentDictionary<string, Grant> _grants = new(StringComparer.OrdinalIgnoreCase);

    // One-shape grants, on a head apart from the per-kind grants above, so no kind can
    // name one. They die with the chat like the rest.
    private readonly ConcurrentDictionary<string, Grant> _shapes = new(StringComparer.Ordinal);

    /// <summary>
    /// Asks waiting on an answer, keyed by request id. Each is consumed by the first Allow that
    /// names it, so one ask can mint at most one grant.
    /// </summary>
    private readonly ConcurrentDictionary<string, Pending> _pending = new(StringComparer.Ordinal);

    /// <summary>
    /// Remember an ask so an Allow can say "don't ask again". The record stores the
    /// prompt's action, target and description under the request id.
    /// </summary>
    public void Asked(string requestId, string action, string target, string description)
    {
        // An empty id is never recorded, so no Allow can match it later. Asking again under the
        // same id replaces the earlier record.
        if (!string.IsNullOrEmpty(requestId))
        {
            _pending[requestId] = new(action, target, description);
        }
    }

    /// <summary>What this chat may do without asking: kind grants first, then shapes in the order granted.</summary>
    public IReadOnlyList<Grant> List()
    {
        var broad = new List<Grant>();

        // Walking Kinds rather than the dictionary keeps the listing in a fixed order: create,
        // modify, delete. Execute grants are never stored here; they live only in _shapes.
        broad.AddRange(Kinds.Select(k => _grants.TryGetValue(k, out var g) ? g : null).OfType<Grant>());
        // Shape grants are listed oldest first.
        broad.AddRange(_shapes.Values.OrderBy(g => g.At));
        return broad;
    }

    /// <summary>Withdraw a kind of act's grant — the settings listing's revoke.</summary>
    public bool Revoke(string category) => _grants.TryRemove(category, out _);

    /// <summary>
    /// Withdraw one command shape's grant — the settings listing's revoke of an Allow on one
    /// command's concrete shape.
    /// </summary>
    public bool RevokeShape(string shape) => _shapes.TryRemove(shape, out _);

    /// <summary>
    /// An Allow arrived naming <paramref name="requestId"/> and <paramref name="workingPath"/>.
    /// A command is held under its concrete shape; every other kind of act under its category.
    /// Declines when the request is no longer waiting, when the kind of act has no standing
    /// answer, when the working path is not fully qualified, or when it is a drive root or the
    /// home directory.
    /// </summary>
    public bool TryGrant(string requestId, string workingPath, out Grant grant, out string reason, string home = null)
    {
        grant = null;

        // The record is removed before any other check. An Allow that declines further down still
        // uses up the ask, so trying again needs a fresh ask.
        if (string.IsNullOrEmpty(requestId) || !_pending.TryRemove(requestId, out var pending))
        {
            reason = "That request is no longer waiting.";
            return false;
        }

        // Only a command the handler promoted to Execute is held under its concrete shape; the
        // category check keeps the listing's own actions away from that parse.
        var cmd = IsCommand(pending.Action, pending.Description)
            ? CommandShapes.Of(pending.Target) : null;
        var category = cmd is not null ? "execute" : Categorize(pending.Action, pending.Description);

        if (category is null)
        {
            reason = "This kind of act asks every time.";
            return false;
        }

        if (workingPath is null || !Path.IsPathFullyQualified(workingPath) || IsBroadRoot(workingPath, home))
        {
            reason = "A chat that works in a drive or the whole user folder asks every time.";
            return false;
        }

        // Trailing separator trimmed so the tree check's root + separator prefix is well-formed.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(workingPath));

        if (cmd is not null)
        {
            // The ask must still frame as what the parse just said; a concrete-shape grant
            // cannot be minted around a request that does not fit the folder.
            if (!CommandShapes.Covers(cmd.Shape, pending.Target, root))
            {
                reason = "This command asks every time.";
                return false;
            }

            grant = new Grant(category, root, DateTimeOffset.UtcNow, cmd.Shape);
            // Keyed by shape alone. A second Allow for the same shape replaces the earlier root
            // and time.
            _shapes[cmd.Shape] = grant;
            reason = null;
            return true;
        }

        grant = new Grant(category, root, DateTimeOffset.UtcNow);
        // There is one grant per kind. A later Allow in another folder moves that kind's grant to
        // the new root, and the old folder loses it.
        _grants[category] = grant;
        reason = null;
        return true;
    }

    /// <summary>
    /// Whether a staged action falls under a standing grant.
    /// </summary>
    /// <remarks>
    /// Middle Layer: a promoted command is covered only by a grant on its concrete shape whose
    /// root the command fits. Any other action needs its category's grant, and every path it
    /// names must sit inside the grant's tree — a move is two paths and both must.
    /// </remarks>
    public bool Covers(string action, string target, string description)
    {
        // With no grants at all, nothing is covered, and no classification or parse is done.
        if (_grants.IsEmpty && _shapes.IsEmpty)
        {
            return false;
        }

        if (IsCommand(action, description))
        {
            var cmd = CommandShapes.Of(target);
            // A command is judged only against shape grants. A category grant never covers one,
            // even when it exists.
            return cmd is not null && _shapes.TryGetValue(cmd.Shape, out var grant)
                && CommandShapes.Covers(cmd.Shape, target, grant.Root);
        }

        var category = Categorize(action, description);

        if (category is null || !_grants.TryGetValue(category, out var folder))
        {
            return false;
        }

        // A move's target reads "from -> to". With a count of 2, any further " -> " stays in the
        // second path, which then has to resolve inside the tree by itself.
        var paths = string.Equals(action, "move", StringComparison.OrdinalIgnoreCase)
            ? target.Split(" -> ", 2, StringSplitOptions.TrimEntries)
            : [target];
        return paths.All(p => InsideTree(p, folder.Root));
    }

    /// <summary>
    /// Whether a listed action is the handler's promoted execution: it classifies as
    /// <c>execute</c> and its description starts with "Execute command:".
    /// </summary>
    internal static bool IsCommand(string action, string description) =>
        string.Equals(ActionClassifier.ClassifyToString(action), "execute", StringComparison.OrdinalIgnoreCase)
        && description.StartsWith("Execute command:", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The standing-answer key for an action, or <c>null</c> when no kind of standing answer
    /// applies to it. One decision backs the minting and the covering, so the two cannot
    /// disagree about which actions are grantable.
    /// </summary>
    /// <remarks>
    /// Middle Layer: <c>create</c> and <c>modify</c> are grantable; <c>delete</c> only for a
    /// file deletion; everything else asks every time.
    /// </remarks>
    internal static string Categorize(string action, string description)
    {
        var kind = ActionClassifier.ClassifyToString(action);

        return kind switch
        {
            "create" or "modify"                     => kind,
            "delete" when description
                .StartsWith("Delete file:", StringComparison.OrdinalIgnoreCase) => kind,
            _                                        => null,
        };
    }

    private static bool InsideTree(string raw, string root)
    {
        // A relative path is declined before GetFullPath, which would otherwise resolve it against
        // the process's current directory.
        if (!Path.IsPathFullyQualified(raw))
        {
            return false;
        }

        string full;

        try
        {
            full = Path.GetFullPath(raw);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }

        // The separator after the root stops "C:\work2\a" from matching root "C:\work". The root
        // folder itself does not match either, because only paths beneath it do.
        var prefix = root + Path.DirectorySeparatorChar;
        return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsBroadRoot(string path, string home)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

        // No parent means the drive root; the home directory is the other exemption line.
        if (Directory.GetParent(full) is null)
        {
            return true;
        }

        // Without a home from the host, the user profile stands in.
        var profile = Path.TrimEndingDirectorySeparator(
            home ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        return string.Equals(full, profile, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// One standing answer — a kind-of-act grant or a command-shape grant.
    /// </summary>
    /// <param name="Category">Which kind of act this answers for.</param>
    /// <param name="Root">The chat's working folder, fully qualified and normalised.</param>
    /// <param name="At">When the grant was minted.</param>
    /// <param name="Shape">The command shape's deterministic key, or <c>null</c> for an action
    /// grant.</param>
    public sealed record Grant(string Category, string Root, DateTimeOffset At, string Shape = null);

    private sealed record Pending(string Action, string Target, string Description);
}
