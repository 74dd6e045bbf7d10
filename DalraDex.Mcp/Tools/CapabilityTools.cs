using System.ComponentModel;
using System.Text.RegularExpressions;
using DalraDex.Mcp.Plugins;
using DalraDex.Mcp.Plugins.Runtime;
using DalraDex.Mcp.Sessions;
using ModelContextProtocol.Server;

namespace DalraDex.Mcp.Tools;

/// <summary>
/// Offer-and-ask for plugins. The model finds one fit for what one
/// person asked and asks them to install it, so that the plugin's
/// tools are in its hand on the next message. Nothing is installed
/// without the person's word; the request is recorded for the chat
/// that asked.
/// </summary>
[McpServerToolType]
public sealed partial class CapabilityTools
{
    /// <summary>
    /// The tool names a chat offers.
    /// </summary>
    public static readonly IReadOnlyList<string> ChatPins =
        ["find_capability", "request_install"];

    /// <summary>
    /// Common words that match every plugin, tool and prompt alike.
    /// Dropped before counting, so the search hangs on the words that do.
    /// </summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.Ordinal)
    {
        "the", "and", "for", "with", "from", "into", "that", "this", "file",
        "files", "can", "you", "please", "want", "need",
    };

    /// <summary>
    /// Cap on the ranked list only; when nothing scores, the caller lists the whole catalog without
    /// this cap.
    /// </summary>
    private const int MaxMatches = 5;

    private readonly IInstallablePluginCatalog runtime;
    private readonly PluginInstallRequests requests;
    private readonly ISessionScopeProvider sessionScope;
    private readonly AgentProcessManager sessions;

    public CapabilityTools(
        IInstallablePluginCatalog runtime,
        PluginInstallRequests requests,
        ISessionScopeProvider sessionScope,
        AgentProcessManager sessions)
    {
        this.runtime = runtime;
        this.requests = requests;
        this.sessionScope = sessionScope;
        this.sessions = sessions;
    }

    [McpServerTool(Name = "find_capability")]
    [Description(
        "Find a plugin that can do what the person asked when none of " +
        "your tools can — for example sending to an app, converting a " +
        "file format, or working with a kind of file you have no tool " +
        "for. Searches the plugins that can be installed (not the ones " +
        "already installed). Pass the need in a few words, naming the " +
        "app if the person named one. If the need names one plugin, " +
        "Filer asks the person to install it right away and your turn " +
        "ends. Otherwise, if one fits, offer it with request_install.")]
    [McpMeta("ironhive.retrieval.aliases",
        "plugin, install, add-on, extension, integration, capability, " +
        "connect an app, 플러그인, 설치, 연동, 기능")]
    [McpMeta("ironhive.retrieval.companions", "request_install")]
    public async Task<CapabilitySearchResult> FindCapability(
        [Description("What the person needs, in a few words (for example: \"send a message to Slack\")")]
        string need,
        CancellationToken cancellationToken = default)
    {
        // The catalog is read on every call, so a plugin added or removed between calls shows up
        // in the next search.
        IReadOnlyList<InstallablePlugin> catalog;
        try
        {
            catalog = await runtime.ListInstallableAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is let through; any other failure becomes an error result the model can
            // relay.
            return new CapabilitySearchResult
            {
                Success = false,
                Error = $"The list of installable plugins could not be read: {ex.Message}",
            };
        }

        // An empty catalog is a successful answer, so the model tells the person instead of
        // retrying.
        if (catalog.Count == 0)
        {
            return new CapabilitySearchResult
            {
                Success = true,
                Note = "No plugins are available to install. Tell the person this cannot be done here.",
            };
        }

        // The need names exactly one plugin: ask the person at once
        // instead of offering it first.
        if (NamedIn(catalog, need) is { } named)
        {
            // There is no reason from the model on this path, so the request records an empty one.
            // If Ask refuses (not a chat, app too old, folder run), its error is dropped and the
            // search falls through to the ranked list.
            var asked = Ask(named, why: "");
            if (asked is { Success: true })
            {
                return new CapabilitySearchResult
                {
                    Success = true,
                    Plugins = [Match(named)],
                    Message = asked.Message,
                    EndsTurn = true,
                };
            }
        }

        // Fallback: with no scored match the whole catalog is listed, and the note says none
        // matched.
        var ranked = Rank(catalog, need);
        var listed = ranked.Count > 0 ? ranked : catalog;
        return new CapabilitySearchResult
        {
            Success = true,
            Plugins = listed.Select(Match).ToList(),
            Note =
                (ranked.Count == 0
                    ? "None matched those words; these are all the plugins that can be installed. "
                    : "") +
                "None of these is installed — you cannot use it in this chat yet. " +
                "To offer one, call request_install with its name; the person is asked first and nothing is installed without them.",
        };
    }

    [McpServerTool(Name = "request_install")]
    [Description(
        "Ask the person to install a plugin found with find_capability. " +
        "Filer shows them what the plugin can do and may reach, and " +
        "installs it only if they agree. After calling, tell them you " +
        "asked and stop; once they install it, its tools are yours from " +
        "their next message.")]
    [McpMeta("ironhive.retrieval.aliases", "install plugin, add plugin, 플러그인 설치")]
    public async Task<InstallRequestResult> RequestInstall(
        [Description("The plugin's name, as find_capability returned it")]
        string plugin,
        [Description("One short sentence for the person: why this plugin is needed for what they asked")]
        string why,
        CancellationToken cancellationToken = default)
    {
        // Checked before reading the catalog so a caller outside a chat fails without a catalog
        // read; Ask checks again because it is also reached from FindCapability.
        if (sessionScope.SessionId is null || sessions.Get(sessionScope.SessionId) is null)
        {
            return new InstallRequestResult
            {
                Success = false,
                Error = "Only a chat can ask a person to install a plugin.",
            };
        }

        IReadOnlyList<InstallablePlugin> catalog;
        try
        {
            catalog = await runtime.ListInstallableAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new InstallRequestResult
            {
                Success = false,
                Error = $"The list of installable plugins could not be read: {ex.Message}",
            };
        }

        // Either the internal name or the display name is accepted, case-insensitively; if several
        // match, the first in catalog order wins.
        var found = catalog.FirstOrDefault(p =>
            string.Equals(p.Name, plugin, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(p.DisplayName, plugin, StringComparison.OrdinalIgnoreCase));
        if (found is null)
        {
            return new InstallRequestResult
            {
                Success = false,
                Error = $"No installable plugin is named \"{plugin}\". Use a name find_capability returned.",
            };
        }

        return Ask(found, why);
    }

    /// <summary>
    /// Record a request for one plugin and say so. Shared by the two
    /// callers above; checks that a chat is asking, that the app is new
    /// enough for the plugin and that this is not a folder run, then
    /// records what the model asked for the person to answer.
    /// </summary>
    private InstallRequestResult Ask(InstallablePlugin found, string why)
    {
        var sessionId = sessionScope.SessionId;
        var session = sessionId is null ? null : sessions.Get(sessionId);
        if (sessionId is null || session is null)
        {
            return new InstallRequestResult
            {
                Success = false,
                Error = "Only a chat can ask a person to install a plugin.",
            };
        }

        // NeedsNewerFiler carries the message itself, or null when the app is new enough; it is
        // returned to the model as it stands.
        var aged = found.NeedsNewerFiler;
        if (aged is not null)
        {
            return new InstallRequestResult { Success = false, Error = aged };
        }

        if (session.IsWorkingAgent)
        {
            return new InstallRequestResult
            {
                Success = false,
                Error =
                    $"A folder run cannot ask anyone to install a plugin. " +
                    $"Say in your result that the {found.DisplayName} plugin can do this " +
                    $"and that it can be installed in Connect.",
            };
        }

        // A null allow list allows every plugin; otherwise the name must be on it,
        // case-insensitively, and the result is recorded with the request.
        var allow = session.PluginAllowList;
        requests.Record(sessionId, new PluginInstallRequest(
            found.Name,
            found.Source,
            found.DisplayName,
            found.Description,
            why.Trim(),
            found.Permissions,
            [.. found.Tools
                .Where(t => t.ReachesOutside)
                .Select(t => t.Title)],
            allow is null || allow.Contains(found.Name, StringComparer.OrdinalIgnoreCase),
            DateTimeOffset.UtcNow));

        return new InstallRequestResult
        {
            Success = true,
            Message =
                $"To do this I need the {found.DisplayName} plugin. Choose Install or Not now on the card below.",
            EndsTurn = true,
        };
    }

    /// <summary>
    /// A plugin the person named in the words they used, provided
    /// exactly one did — two names mean the need is about one of them
    /// and the other came along.
    /// </summary>
    internal static InstallablePlugin? NamedIn(
        IReadOnlyList<InstallablePlugin> catalog, string need)
    {
        // Take(2) stops at the second hit, which is enough to tell exactly one from more. Names
        // match as whole words only, so "Slack" matches in "send to Slack." but not in "Slacker".
        var named = catalog
            .Where(p => NamesWord(need, p.Name) || NamesWord(need, p.DisplayName))
            .Take(2)
            .ToList();
        // No named plugin, or two or more, gives null, and the caller ranks instead.
        return named.Count == 1 ? named[0] : null;
    }

    /// <summary>
    /// The name as a word of its own: not inside a longer word, and
    /// its punctuation read as itself.
    /// </summary>
    private static bool NamesWord(string text, string name) =>
        !string.IsNullOrWhiteSpace(name) &&
        Regex.IsMatch(text,
            @"(?<![\p{L}\p{Nd}])" + Regex.Escape(name.Trim()) + @"(?![\p{L}\p{Nd}])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Score each plugin by how many of the need's words appear in its
    /// names, description, capabilities or tools, and keep the
    /// best. Plugins the need shares nothing with are left out; if
    /// none are, the caller lists them all instead.
    /// </summary>
    internal static List<InstallablePlugin> Rank(
        IReadOnlyList<InstallablePlugin> catalog, string need)
    {
        var words = Words(need);

        // Each distinct need word counts once, by substring, so "mail" also hits "email". Ties are
        // ordered by Name, so the same need always lists the same order.
        return [.. catalog
            .Select(p => (Plugin: p, Score: words.Count(w =>
                Haystack(p).Contains(w, StringComparison.OrdinalIgnoreCase))))
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Plugin.Name, StringComparer.Ordinal)
            .Take(MaxMatches)
            .Select(x => x.Plugin)];
    }

    private static CapabilityMatch Match(InstallablePlugin p) => new()
    {
        Name = p.Name,
        DisplayName = p.DisplayName,
        Description = p.Description,
        Tools = [.. p.Tools.Select(t =>
            string.IsNullOrWhiteSpace(t.Description)
                ? t.Title
                : $"{t.Title} — {t.Description}")],
        // Said before installing: whether any of its tools reaches outside.
        ReachesOutside = p.Tools.Any(t => t.ReachesOutside),
        NeedsNewerFiler = p.NeedsNewerFiler,
    };

    /// <summary>
    /// Everything the plugin is said to do, in words a need can be
    /// matched against — its names, description, capabilities, and
    /// each tool's id, title and description.
    /// </summary>
    private static string Haystack(InstallablePlugin p)
    {
        // Parts are joined with a space, so a need word, being letters and digits only, cannot
        // match across the seam between two parts.
        const char sep = ' ';
        List<string> parts =
            [p.Name, p.DisplayName, p.Description, .. p.Capabilities];
        parts.AddRange(p.Tools.SelectMany(t => new[] { t.Id, t.Title, t.Description }));
        return string.Join(sep, parts);
    }

    /// <summary>Runs of letters and digits.</summary>
    [GeneratedRegex(@"[\p{L}\p{Nd}]+")]
    private static partial Regex WordPattern();

    /// <summary>
    /// Words under three characters are dropped unless they hold a Hangul syllable, so short Korean
    /// words still count. Stop words are stored lowercase, so lowering comes before that filter.
    /// For example, "send a message to Slack" gives send, message and slack.
    /// </summary>
    private static string[] Words(string need) =>
        [.. WordPattern().Matches(need)
            .Select(m => m.Value)
            .Where(w => w.Length >= 3 || w.Any(ch => ch is >= '\uAC00' and <= '\uD7A3'))
            .Select(w => w.ToLowerInvariant())
            .Where(w => !StopWords.Contains(w))
            .Distinct()];
}
