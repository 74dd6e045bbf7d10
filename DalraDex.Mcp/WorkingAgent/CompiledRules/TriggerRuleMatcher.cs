using System.Text.RegularExpressions;
using Microsoft.Extensions.FileSystemGlobbing;

namespace DalraDex.Mcp.WorkingAgent.CompiledRules;

/// <summary>
/// The pure routing half of the trigger system: given a compiled rules doc
/// and one envelope, which rules fire? No I/O, no clock — everything it needs
/// is in the inputs.
///
/// Each trigger family matches against ITS OWN envelope shape:
/// <list type="bullet">
///   <item><description><see cref="CompiledTriggerType.File"/> ↔ file events — the change path relativized
///         against the agent's folder root, matched with Microsoft.Extensions.FileSystemGlobbing
///         against every brace expansion of the pattern, with the pattern's wildcards captured for <c>{$N}</c>.</description></item>
///   <item><description><see cref="CompiledTriggerType.Cron"/> ↔ <see cref="TriggerEnvelope.Schedule"/> — the
///         compiled expression compared with the fired one (see <see cref="SameSchedule"/>). Every rule
///         whose expression is the firing expression matches.</description></item>
///   <item><description><see cref="CompiledTriggerType.Inbound"/> ↔ inbound messages — the optional
///         <c>ChannelHint</c> matches the envelope's <c>SourcePlugin</c> case-insensitively; a blank
///         hint matches every plugin.</description></item>
///   <item><description><see cref="CompiledTriggerType.Chat"/> ↔ a manual invocation — a match by definition.</description></item>
/// </list>
///
/// A file rule that matches several changes yields one match whose indexed values
/// (<see cref="TriggerRuleMatch.MatchedPath"/> / <see cref="TriggerRuleMatch.Item"/>) belong to
/// the first matched change; the complete path list is
/// <see cref="TriggerRuleMatch.AllMatchedPaths"/>, with per-file matches in
/// <see cref="TriggerRuleMatch.PerFile"/>.
/// </summary>
public static class TriggerRuleMatcher
{
    /// <summary>
    /// Rules that fire for <paramref name="envelope"/> against a compiled doc,
    /// in document order.
    /// </summary>
    /// <param name="document">The active compiled rules doc (may be empty).</param>
    /// <param name="envelope">The recognized event to match against.</param>
    /// <param name="folderRoot">
    /// The agent's folder root. File-event paths are relativized against it before
    /// matching; a null/empty root leaves them as given. Irrelevant to non-file triggers.
    /// </param>
    /// <exception cref="ArgumentNullException"><paramref name="document"/> or <paramref name="envelope"/> is null.</exception>
    public static IReadOnlyList<CompiledRule> Match(
        CompiledRulesDocument document, TriggerEnvelope envelope, string? folderRoot = null)
    {
        // The capture-bearing path does all the matching. This overload only drops captures, paths
        // and items, so both overloads return rules in the same order.
        var matches = MatchWithCaptures(document, envelope, folderRoot);
        if (matches.Count == 0)
        {
            return [];
        }

        var rules = new List<CompiledRule>(matches.Count);
        foreach (var match in matches)
        {
            rules.Add(match.Rule);
        }

        return rules;
    }

    /// <summary>
    /// The routing-facing variant of <see cref="Match"/>: the firing service needs
    /// the capture groups AND which path matched, so it gets both alongside each rule.
    /// </summary>
    /// <param name="eligible">
    /// Optional per-rule filter over the changes of a file event: when supplied, a
    /// rule only matches the changes the predicate accepts, and a rule with none
    /// left does not fire.
    /// </param>
    public static IReadOnlyList<TriggerRuleMatch> MatchWithCaptures(
        CompiledRulesDocument document, TriggerEnvelope envelope, string? folderRoot = null,
        Func<CompiledRule, FileChangeInfo, bool>? eligible = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(envelope);

        // Only file events use the eligibility filter. The other families ignore it and never
        // carry captures, a path or an item.
        switch (envelope)
        {
            case TriggerEnvelope.FileEvent fileEvent:
                return MatchFileRules(document.Rules, fileEvent.Changes, folderRoot, eligible);
            case TriggerEnvelope.Schedule schedule:
                return Wrap(MatchCronRules(document.Rules, schedule.CronExpression));
            case TriggerEnvelope.Inbound inbound:
                return Wrap(MatchInboundRules(document.Rules, inbound.SourcePlugin));
            case TriggerEnvelope.Manual:
                return Wrap(MatchChatRules(document.Rules));
            default:
                // An envelope family not routed here matches nothing.
                return new List<TriggerRuleMatch>();
        }
    }

    /// <summary>Match-everything result shaping for trigger kinds with nothing to capture.</summary>
    private static List<TriggerRuleMatch> Wrap(IEnumerable<CompiledRule> rules)
    {
        var wrapped = new List<TriggerRuleMatch>();
        foreach (var rule in rules)
        {
            // Non-file matches leave Item, AllMatchedPaths and EachFile null, so PerFile returns
            // the match itself.
            wrapped.Add(new TriggerRuleMatch(rule, [], MatchedPath: null));
        }

        return wrapped;
    }

    private static List<TriggerRuleMatch> MatchFileRules(
        IReadOnlyList<CompiledRule> rules, IReadOnlyList<FileChangeInfo> changes, string? folderRoot,
        Func<CompiledRule, FileChangeInfo, bool>? eligible)
    {
        var result = new List<TriggerRuleMatch>();
        // An event with no changes fires no file rule at all.
        if (changes.Count == 0)
        {
            return result;
        }

        foreach (var rule in rules)
        {
            // A file rule with a blank pattern never fires.
            if (rule.Trigger.Type != CompiledTriggerType.File ||
                string.IsNullOrWhiteSpace(rule.Trigger.Pattern))
            {
                continue;
            }

            // The filter runs once per rule, so two rules can see different subsets of the same
            // batch. A rule whose subset matches nothing is left out of the result.
            var candidates = eligible is null
                ? changes
                : changes.Where(c => eligible(rule, c)).ToList();
            var matchedFiles = MatchFiles(rule.Trigger, candidates, folderRoot);
            if (matchedFiles.Count > 0)
            {
                // Captures come from the unexpanded pattern, because the regex handles braces
                // itself. Item resolution scans every rule in the document for output templates,
                // not only file rules. Each per-file entry lists only its own path.
                var perFile = matchedFiles.Select(m => new TriggerRuleMatch(
                    rule, ExtractCaptures(rule.Trigger.Pattern, m.RelativePath), m.RelativePath,
                    ItemOf(m.Change, m.RelativePath, rules))
                { AllMatchedPaths = [m.RelativePath] }).ToList();
                var first = perFile[0];
                // There is one result per rule. For changes a.json and b.json under "*.json",
                // MatchedPath is "a.json", AllMatchedPaths holds both paths and EachFile holds two
                // entries.
                result.Add(first with
                {
                    AllMatchedPaths = matchedFiles.Select(m => m.RelativePath).ToList(),
                    EachFile = perFile
                });
            }
        }

        return result;
    }

    /// <summary>
    /// The change's own item when its origin names one — else the item read back
    /// from a compiled output template whose trailing text the file name ends with
    /// (`{item}.json` → the name before `.json`), else the file name without
    /// extension.
    /// </summary>
    private static string ItemOf(FileChangeInfo change, string relativePath, IReadOnlyList<CompiledRule> rules) =>
        change.OriginOrUnknown.Item is { Length: > 0 } item
            ? item
            : ItemFromOutputTemplates(relativePath, rules)
              ?? Path.GetFileNameWithoutExtension(change.Path);

    internal static string? ItemFromOutputTemplates(string relativePath, IReadOnlyList<CompiledRule> rules)
    {
        // A path that is rooted or escapes the folder ('..') was not produced
        // under an output template — never reverse-resolve it.
        if (Path.IsPathRooted(relativePath) || relativePath.StartsWith("../", StringComparison.Ordinal))
        {
            return null;
        }

        // "out/aria.json" splits into dir "out" and file "aria.json". A root-level path gets dir
        // "".
        var slash = relativePath.LastIndexOf('/');
        var dir = slash < 0 ? "" : relativePath[..slash];
        var file = relativePath[(slash + 1)..];

        string? resolved = null;
        var resolvedLiteralLength = 0;
        foreach (var candidate in rules)
        {
            if (string.IsNullOrWhiteSpace(candidate.OutputTemplate))
            {
                continue;
            }

            var t = candidate.OutputTemplate.Replace('\\', '/');
            var ts = t.LastIndexOf('/');
            var tdir = ts < 0 ? "" : t[..ts];
            var tfile = t[(ts + 1)..];
            // The template directory must be literal text equal to the file's directory, ignoring
            // case. A template with no slash only matches root-level files.
            if (tdir.Contains('{') || !string.Equals(tdir, dir, StringComparison.OrdinalIgnoreCase))
            {
                continue; // templated or different directory
            }

            // {item} (or its {name} alias) anchored as the leading text; any other
            // template variable in the trailing text makes the anchor unknown — skip.
            string? anchor = tfile.StartsWith("{item}", StringComparison.Ordinal)
                ? tfile["{item}".Length..]
                : tfile.StartsWith("{name}", StringComparison.Ordinal)
                    ? tfile["{name}".Length..]
                    : null;
            // This skips a bare "{item}" template (empty anchor), an anchor holding another
            // variable, an anchor no longer than the best so far, and an anchor that would leave
            // an empty item. For "out/aria.summary.json", the templates "out/{item}.json" and
            // "out/{item}.summary.json" give "aria" in either order, because the 13-character
            // anchor beats the 5-character one.
            if (string.IsNullOrEmpty(anchor) || anchor.Contains('{') ||
                anchor.Length <= resolvedLiteralLength || file.Length <= anchor.Length ||
                !file.EndsWith(anchor, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Most specific template wins: a longer matched anchor names the
            // same file more exactly; on equal length the first template stays.
            resolved = file[..^anchor.Length];
            resolvedLiteralLength = anchor.Length;
        }

        return resolved;
    }

    /// <summary>
    /// Changes whose event fits the trigger and whose folder-relative path matches
    /// any brace expansion of the trigger's pattern, in change order.
    /// </summary>
    private static List<(string RelativePath, FileChangeInfo Change)> MatchFiles(
        CompiledTrigger trigger, IReadOnlyList<FileChangeInfo> changes, string? folderRoot)
    {
        var matched = new List<(string RelativePath, FileChangeInfo Change)>();
        var matcher = new Matcher();
        // Braces are expanded because the Matcher would take them literally. The matcher is built
        // once per rule and reused for every change.
        foreach (var globPattern in ExpandBraces(trigger.Pattern!))
        {
            matcher.AddInclude(globPattern);
        }

        foreach (var change in changes)
        {
            // The event filter runs before the path is normalized or matched.
            if (!EventMatches(trigger.Event, change.ChangeType))
            {
                continue;
            }

            var relativePath = NormalizePath(change.Path, folderRoot);
            if (matcher.Match(relativePath).HasMatches)
            {
                matched.Add((relativePath, change));
            }
        }

        return matched;
    }

    /// <summary>
    /// The agent's folder-relative normalization, exposed for callers that must
    /// agree on what "relative to the folder root" means. Paths with no relative
    /// form come back as given, with forward slashes.
    /// </summary>
    internal static string NormalizePath(string path, string? folderRoot)
    {
        TryRelativize(path, folderRoot, out var normalized, out _);
        return normalized;
    }

    /// <summary>
    /// Folder-root normalization that also reports WHETHER the result stayed
    /// inside the folder: a path relativizing with a leading ".." hop, or on a
    /// separate drive with no relative form, sets the out-of-root flag. Returns
    /// false when the path could not be relativized at all (malformed input).
    /// </summary>
    internal static bool TryRelativize(string path, string? folderRoot, out string normalized, out bool crossRoot)
    {
        crossRoot = false;
        var relative = path;
        var rootRelative = true;
        // Only a rooted path against a non-empty root is relativized. A relative path is taken as
        // already folder-relative and is never flagged as outside.
        if (!string.IsNullOrEmpty(folderRoot) && Path.IsPathRooted(relative))
        {
            try
            {
                // For a target on a different drive this returns the target still rooted, which is
                // how the separate-drive case is detected below.
                var rel = Path.GetRelativePath(folderRoot, relative);
                if (!Path.IsPathRooted(rel))
                {
                    relative = rel;
                    // A ".." is a boundary hop only when followed by a
                    // separator (or alone) — "..sibling-item" is a descendant
                    // whose name merely starts with two dots.
                    if (rel.StartsWith("..", StringComparison.Ordinal) &&
                        (rel.Length == 2 || rel[2] == Path.DirectorySeparatorChar ||
                         rel[2] == Path.AltDirectorySeparatorChar))
                    {
                        crossRoot = true;
                    }
                }
                else
                {
                    crossRoot = true; // separate drive: no relative form exists
                }
            }
            catch (ArgumentException)
            {
                // The original path is still returned with forward slashes, and the out-of-root
                // flag stays false.
                rootRelative = false; // malformed input: no usable form
            }
        }

        // Forward slashes everywhere; the Matcher interprets globs on those.
        normalized = relative.Replace('\\', '/');
        return rootRelative;
    }

    /// <summary>
    /// Paths among a <see cref="TriggerEnvelope.FileEvent"/>'s changes that fall
    /// OUTSIDE the agent folder root (they relativize with a leading ".." or lie
    /// on a separate drive). Empty for non-file events and a null/empty root.
    /// </summary>
    public static IReadOnlyList<string> GetCrossRootPaths(
        TriggerEnvelope envelope, string? folderRoot)
    {
        ArgumentNullException.ThrowIfNull(envelope);

        if (string.IsNullOrEmpty(folderRoot) ||
            envelope is not TriggerEnvelope.FileEvent fileEvent)
        {
            return [];
        }

        // The list is allocated only on the first crossing path. The original change paths are
        // reported, not their relativized forms. A path that fails to relativize is never
        // reported.
        List<string>? crossing = null;
        foreach (var change in fileEvent.Changes)
        {
            TryRelativize(change.Path, folderRoot, out _, out var outsideRoot);
            if (outsideRoot)
            {
                (crossing ??= []).Add(change.Path);
            }
        }

        return crossing ?? [];
    }

    /// <summary>
    /// Per-pattern event/change-type compatibility:
    /// - blank rule event, or a case-insensitive exact match → matches;
    /// - rule <c>Created</c> ↔ change <c>Created</c> or <c>Renamed</c>;
    /// - rule <c>CreatedOrChanged</c> ↔ any of those plus <c>Changed</c>.
    /// Everything else does not match.
    /// </summary>
    internal static bool EventMatches(string? ruleEvent, string changeType)
    {
        if (string.IsNullOrWhiteSpace(ruleEvent))
        {
            return true;
        }

        // An exact name match covers every change type, including Deleted and any unknown name.
        // Only Created and CreatedOrChanged widen beyond it.
        if (string.Equals(ruleEvent, changeType, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Renamed counts as a creation, so a rename into a watched pattern fires Created rules.
        var createOrRename = string.Equals(changeType, "Created", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(changeType, "Renamed", StringComparison.OrdinalIgnoreCase);

        if (string.Equals(ruleEvent, "Created", StringComparison.OrdinalIgnoreCase))
        {
            return createOrRename;
        }

        return string.Equals(ruleEvent, "CreatedOrChanged", StringComparison.OrdinalIgnoreCase) &&
               (createOrRename || string.Equals(changeType, "Changed", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Whether one glob pattern (braces expanded) matches a root-relative path.
    /// A blank pattern or path never matches.
    /// </summary>
    internal static bool PatternMatchesPath(string? pattern, string? relativePath)
    {
        if (string.IsNullOrWhiteSpace(pattern) || string.IsNullOrWhiteSpace(relativePath))
        {
            return false;
        }

        var matcher = new Matcher();
        foreach (var globPattern in ExpandBraces(pattern))
        {
            matcher.AddInclude(globPattern);
        }

        // Only the path's backslashes are converted; the pattern is used as written.
        return matcher.Match(relativePath.Replace('\\', '/')).HasMatches;
    }

    /// <summary>
    /// Capture groups in left-to-right pattern order, 1-based behind the
    /// index <c>{$N}</c> — so <c>.filer/v1-characters/*.json</c> matched
    /// against <c>.filer/v1-characters/aria.json</c> yields <c>["aria"]</c>.
    /// Empty when the pattern has no wildcard or matching fails.
    /// </summary>
    internal static IReadOnlyList<string> ExtractCaptures(string globPattern, string matchedPath)
    {
        if (string.IsNullOrEmpty(globPattern) || string.IsNullOrEmpty(matchedPath))
        {
            return [];
        }

        var regex = GlobToRegex(globPattern);
        var match = regex.Match(matchedPath);
        if (!match.Success)
        {
            return [];
        }

        // A pattern without wildcards has only group 0, the whole match.
        if (match.Groups.Count <= 1)
        {
            return [];
        }

        var captures = new List<string>(match.Groups.Count - 1);
        for (var i = 1; i < match.Groups.Count; i++)
        {
            captures.Add(match.Groups[i].Value);
        }

        return captures;
    }

    /// <summary>
    /// Pattern syntax the file matcher cannot honor, named loudly — null when the
    /// pattern is usable: nested or unbalanced braces, character classes, backslashes,
    /// absolute paths and '..' segments.
    /// </summary>
    internal static string? UnsupportedPatternSyntax(string pattern)
    {
        var depth = 0;
        foreach (var ch in pattern)
        {
            // Depth is counted left to right, so "}{" is reported as an unmatched '}' before the
            // trailing '{' is seen.
            if (ch == '{' && ++depth > 1)
            {
                return "nests braces; one level of '{a,b}' alternation is supported";
            }

            if (ch == '}' && --depth < 0)
            {
                return "has a '}' without a matching '{'";
            }
        }

        if (depth != 0)
        {
            return "has a '{' without a matching '}'";
        }

        if (pattern.IndexOfAny(['[', ']']) >= 0)
        {
            return "uses a character class ('[abc]'), which the file matcher treats literally — " +
                   "it would never match; use '?' or '*'";
        }

        // This is checked before the absolute-path test, so "C:\x" is reported for its backslash.
        if (pattern.Contains('\\'))
        {
            return "uses backslashes; paths are matched with '/' as the separator";
        }

        // The drive-letter test catches "C:" patterns on platforms where Path.IsPathRooted does
        // not treat them as rooted.
        if (Path.IsPathRooted(pattern) || pattern.StartsWith('/') || HasDriveLetterPrefix(pattern))
        {
            return "is an absolute path; patterns are relative to the agent's folder";
        }

        foreach (var segment in pattern.Split('/'))
        {
            // Only a whole ".." segment is refused; a name like "..notes" is allowed.
            if (segment == "..")
            {
                return "leaves the agent's folder ('..'); patterns are relative to it and " +
                       "cannot escape it";
            }
        }

        return null;
    }

    private static bool HasDriveLetterPrefix(string pattern) =>
        pattern.Length >= 2 && char.IsAsciiLetter(pattern[0]) && pattern[1] == ':';

    /// <summary>
    /// Expands <c>{a,b}</c> alternation into the concrete patterns it enumerates,
    /// because the Matcher treats braces as literal text. Each brace group is
    /// expanded in turn from left to right; a '{' without a later '}' is left as is.
    /// </summary>
    internal static IReadOnlyList<string> ExpandBraces(string pattern)
    {
        var open = pattern.IndexOf('{');
        if (open < 0)
        {
            return [pattern];
        }

        // The first '}' after the '{' closes the group.
        var close = pattern.IndexOf('}', open + 1);
        if (close < 0)
        {
            return [pattern];
        }

        var prefix = pattern[..open];
        var suffix = pattern[(close + 1)..];
        var expanded = new List<string>();
        // Each alternative is combined with every expansion of the remainder: "{a,b}/{x,y}.md"
        // gives a/x.md, a/y.md, b/x.md and b/y.md. An empty alternative, as in "{,b}", joins the
        // prefix directly to the tail.
        foreach (var alternative in pattern[(open + 1)..close].Split(','))
        {
            foreach (var tail in ExpandBraces(suffix))
            {
                expanded.Add(prefix + alternative + tail);
            }
        }

        return expanded;
    }

    /// <summary>
    /// Glob → regex with one capture group per wildcard. Star that cannot cross
    /// a separator, question mark that matches exactly one character, double
    /// star that may cross separators, and one level of <c>{a,b}</c>
    /// alternation whose expansion shares the enclosing pattern's group
    /// numbering. Everything else is literal.
    /// </summary>
    private static Regex GlobToRegex(string pattern)
    {
        var sb = new System.Text.StringBuilder("^");
        AppendGlob(sb, pattern);
        sb.Append('$');
        // A single match running past 250 ms throws RegexMatchTimeoutException out of
        // ExtractCaptures.
        return new Regex(sb.ToString(), RegexOptions.CultureInvariant | RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250));
    }

    private static void AppendGlob(System.Text.StringBuilder sb, string pattern)
    {
        var i = 0;
        while (i < pattern.Length)
        {
            var ch = pattern[i];
            // "**" is checked before "*", so a double star becomes one cross-separator group
            // rather than two single-segment ones.
            if (ch == '*' && i + 1 < pattern.Length && pattern[i + 1] == '*')
            {
                if (i + 2 < pattern.Length && pattern[i + 2] == '/')
                {
                    // "**/" matches zero or more leading directories — "**/*.cs"
                    // matches "Services/Foo.cs" AND a root-level "Foo.cs".
                    sb.Append("(?:(.*)/)?");
                    i += 3;
                }
                else
                {
                    sb.Append("(.*)");
                    i += 2;
                }

                continue;
            }

            if (ch == '*')
            {
                sb.Append("([^/]*)");
                i++;
                continue;
            }

            if (ch == '?')
            {
                sb.Append("([^/])");
                i++;
                continue;
            }

            if (ch == '{')
            {
                // Single-level alternation: each branch shares this region's
                // group numbering.
                var close = pattern.IndexOf('}', i + 1);
                // A '{' with no later '}' falls through and is escaped as a literal character.
                if (close > i)
                {
                    sb.Append("(?:");
                    var branches = pattern[(i + 1)..close].Split(',');
                    for (var b = 0; b < branches.Length; b++)
                    {
                        if (b > 0)
                        {
                            sb.Append('|');
                        }

                        // Branches go through the same translation, so wildcards inside them also
                        // become capture groups.
                        AppendGlob(sb, branches[b]);
                    }

                    sb.Append(')');
                    i = close + 1;
                    continue;
                }
            }

            sb.Append(Regex.Escape(ch.ToString()));
            i++;
        }
    }

    private static List<CompiledRule> MatchCronRules(IReadOnlyList<CompiledRule> rules, string cronExpression)
    {
        var result = new List<CompiledRule>();
        foreach (var rule in rules)
        {
            if (rule.Trigger.Type == CompiledTriggerType.Cron && SameSchedule(rule.Trigger.Expression, cronExpression))
            {
                result.Add(rule);
            }
        }

        return result;
    }

    /// <summary>
    /// A stored expression with a <c>TZ=</c> prefix must equal the fired expression
    /// exactly (both trimmed). A stored expression without one is compared with the
    /// fired expression's body, its <c>TZ=</c> prefix removed.
    /// </summary>
    internal static bool SameSchedule(string? ruleExpression, string firedExpression)
    {
        // A rule without an expression never matches a schedule.
        if (ruleExpression is null)
        {
            return false;
        }

        var stored = ruleExpression.Trim();
        // Rule "0 9 * * *" matches both fired "0 9 * * *" and "TZ=UTC 0 9 * * *", while rule
        // "TZ=UTC 0 9 * * *" matches only the latter. Comparison is ordinal, so differing inner
        // spacing does not match.
        if (stored.StartsWith("TZ=", StringComparison.Ordinal))
        {
            // A zoned rule never captures a fire for another zone.
            return string.Equals(stored, firedExpression.Trim(), StringComparison.Ordinal);
        }

        return string.Equals(stored, CronBody(firedExpression), StringComparison.Ordinal);
    }

    private static string CronBody(string expression)
    {
        var trimmed = expression.Trim();
        if (!trimmed.StartsWith("TZ=", StringComparison.Ordinal))
        {
            return trimmed;
        }

        // A "TZ=" value with no following space has no body to strip and is returned whole.
        var zoneEnd = trimmed.IndexOf(' ', StringComparison.Ordinal);
        return zoneEnd >= 0 ? trimmed[(zoneEnd + 1)..].TrimStart() : trimmed;
    }

    private static List<CompiledRule> MatchInboundRules(IReadOnlyList<CompiledRule> rules, string? sourcePlugin)
    {
        var result = new List<CompiledRule>();
        foreach (var rule in rules)
        {
            // A null plugin matches only rules with a blank hint. The hint is compared untrimmed.
            if (rule.Trigger.Type == CompiledTriggerType.Inbound &&
                (string.IsNullOrWhiteSpace(rule.Trigger.ChannelHint) ||
                 string.Equals(rule.Trigger.ChannelHint, sourcePlugin, StringComparison.OrdinalIgnoreCase)))
            {
                result.Add(rule);
            }
        }

        return result;
    }

    private static List<CompiledRule> MatchChatRules(IReadOnlyList<CompiledRule> rules)
    {
        var result = new List<CompiledRule>();
        foreach (var rule in rules)
        {
            if (rule.Trigger.Type == CompiledTriggerType.Chat)
            {
                result.Add(rule);
            }
        }

        return result;
    }
}

/// <summary>
/// One rule that fires, with the input the service hands downstream actions.
/// </summary>
/// <param name="Rule">The compiled rule.</param>
/// <param name="CaptureGroups">
/// Capture groups from the pattern for <paramref name="MatchedPath"/>, in
/// left-to-right pattern order. Empty for file triggers whose pattern has none,
/// and for every non-file trigger.
/// </param>
/// <param name="MatchedPath">
/// The matched file's path, agent-folder-relative with forward slashes (the first
/// matched file for a multi-file match). Null for non-file triggers.
/// </param>
/// <param name="Item">
/// The matched file's item identity: the change's own item, else one read back
/// from an output template, else the file name without extension. Null for
/// non-file triggers.
/// </param>
public sealed record TriggerRuleMatch(
    CompiledRule Rule,
    IReadOnlyList<string> CaptureGroups,
    string? MatchedPath,
    string? Item = null)
{
    /// <summary>
    /// Every matched folder-relative path of a file match. Null for non-file triggers.
    /// </summary>
    public IReadOnlyList<string>? AllMatchedPaths { get; init; }

    /// <summary>
    /// The per-file matches of a multi-file match, each with its own capture
    /// groups, path and item.
    /// </summary>
    public IReadOnlyList<TriggerRuleMatch>? EachFile { get; init; }

    /// <summary>
    /// One entry per matched file — <see cref="EachFile"/> when it holds any, else
    /// this match alone.
    /// </summary>
    public IReadOnlyList<TriggerRuleMatch> PerFile => EachFile is { Count: > 0 } e ? e : [this];
}
