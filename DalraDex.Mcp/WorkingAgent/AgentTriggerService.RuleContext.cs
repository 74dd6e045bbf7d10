using System.Globalization;
using System.Text;
using DalraDex.Media;
using DalraDex.Mcp.WorkingAgent.Delegation;
using DalraDex.Mcp.Plugins;
using DalraDex.Mcp.WorkingAgent.CompiledRules;
using DalraDex.Mcp.WorkingAgent.Pipeline;
using DalraDex.Mcp.WorkingAgent.SelfHealing;
using DalraDex.Mcp.WorkingAgent.Templates;
using DalraDex.Wire;
using Microsoft.Extensions.Logging;

namespace DalraDex.Mcp.WorkingAgent;

public sealed partial class AgentTriggerService : ITriggerEnvelopeHandler, IAgentEventPublisher
{
    /// <summary>
    /// Render the <c>## Matched Rules</c> context section from a set of rule matches.
    /// Static seam so the rule-context-bearing prompt is testable without a host: tests pass
    /// a set of <see cref="TriggerRuleMatch"/> values that commit to specific rule ids and
    /// assert those rules' text appears in the rendered section.
    /// <para>
    /// When a matched rule specifies an <c>output_template</c> and a
    /// <see cref="IOutputTemplateExpander"/> is supplied, the section also names that rule's
    /// EXPANDED output path when the rule has exactly one matched file - the concrete turn-1
    /// answer to the firing surface's "What does Verify check? - The path on disk". The path
    /// tokens expand against the freshness clock (<paramref name="firedAt"/>) and the single
    /// matched path, through the one shared expander, so the named path is exactly the path
    /// Verify resolves - one shared contract, not a second composition. References the
    /// expander seam only and writes nothing.
    /// </para>
    /// A rule whose <c>output_template</c> expands to MORE than one path - one whose
    /// matched paths resolve to distinct expanded outputs: a per-file template over several
    /// photos, a per-page template over a multi-page capture - names EVERY expanded path,
    /// explicitly one for each matched file, so the agent owes one output per path rather
    /// than only one of them. The multi-line manifest takes the
    /// place of the single output-path line.
    /// </summary>
    internal static string BuildRuleContextSection(
        IReadOnlyList<TriggerRuleMatch> matches,
        PluginCapabilityIndex? index = null,
        IOutputTemplateExpander? templateExpander = null,
        DateTimeOffset? firedAt = null)
    {
        // One instant per fire: every per-path expansion on the turn uses the same stamp.
        var stamp = firedAt ?? DateTimeOffset.UtcNow;
        // Every line is formatted with InvariantCulture, so the rendered section does not change
        // with the host culture.
        var b = new StringBuilder();
        b.AppendLine("## Matched Rules");
        b.AppendLine();
        foreach (var match in matches)
        {
            var rule = match.Rule;
            b.AppendLine(CultureInfo.InvariantCulture, $"### Rule: {rule.Id}");
            b.AppendLine(CultureInfo.InvariantCulture, $"- **Action:** {rule.Action}");
            // A rule with a When condition tells the agent to decide per file by reading it. That
            // is also why the multi-path wording below differs for such rules.
            if (!string.IsNullOrWhiteSpace(rule.When)) b.AppendLine(CultureInfo.InvariantCulture, $"- **Only for:** {WithoutParentSteps(rule.When)} (read each file to decide)");
            if (rule.CapabilityRefs.Count > 0)
            {
                b.AppendLine(CultureInfo.InvariantCulture, $"- **Capabilities:** {string.Join(", ", rule.CapabilityRefs)}");
                // With a null index, or no resolvable capability, the Suggested tools line is left
                // out, while the Capabilities line stays.
                var resolved = RuleCapabilityTools.Resolve(rule.CapabilityRefs, index);
                if (resolved.Count > 0)
                    b.AppendLine(CultureInfo.InvariantCulture, $"- **Suggested tools:** {string.Join(", ", resolved)}");
            }

            if (!string.IsNullOrWhiteSpace(rule.OutputTemplate))
            {
                b.AppendLine(CultureInfo.InvariantCulture, $"- **Output template:** `{rule.OutputTemplate}`");
                if (templateExpander is not null)
                {
                    // Expand EVERY matched path, not the first - a per-file or
                    // per-page rule names one concrete output per matched path, and the
                    // agent must see each one ("an expanded output path per matched path -
                    // never only the first").
                    // Expand against the SAME per-file context
                    // ExtractExpectedOutputs resolves with - capture groups and the
                    // matched TriggerItem included - so the turn-1 named path is the path
                    // Verify resolves, byte for byte, on a rule whose OutputTemplate
                    // carries {capture} or {item.*}.
                    var expanded = match.PerFile
                        .Select(m => templateExpander.Expand(
                            rule.OutputTemplate,
                            BuildPerRuleTemplateContext(m, stamp)))
                        // A template that expands to itself unchanged is not a concrete path.
                        .Where(e => !string.Equals(e, rule.OutputTemplate, StringComparison.Ordinal))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    // With no concrete expansion, for example when every expansion equals the raw
                    // template, only the template line is printed.
                    if (expanded.Count == 1)
                        b.AppendLine(CultureInfo.InvariantCulture, $"- **Output path (expanded):** `{expanded[0]}`");
                    else if (expanded.Count > 1)
                    {
                        // Without a When condition, every matched file owes its path. With one,
                        // only matching files do, so that wording stops short of "write every
                        // one".
                        if (string.IsNullOrWhiteSpace(rule.When))
                            b.AppendLine(CultureInfo.InvariantCulture, $"- **Output paths (expanded) — one for each of the {expanded.Count} matched files; write every one:**");
                        else
                            b.AppendLine(CultureInfo.InvariantCulture, $"- **Output paths (expanded) — one for each matched file that is {WithoutParentSteps(rule.When)}:**");
                        foreach (var path in expanded)
                            b.AppendLine(CultureInfo.InvariantCulture, $"  - `{path}`");
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(rule.Notes)) b.AppendLine(CultureInfo.InvariantCulture, $"- **Notes:** {rule.Notes}");
            b.AppendLine();
        }
        b.AppendLine("Use the matched rules above to guide your actions. The capabilities indicate which tools to prefer.");
        // Added whenever any rule has a template, even when no expander was passed and no expanded
        // path was printed.
        if (matches.Any(m => !string.IsNullOrWhiteSpace(m.Rule.OutputTemplate)))
            b.AppendLine("When a matched rule specifies an output template, you MUST write your result to exactly the expanded output path (or every one of the paths) shown above for that rule — do not choose a different filename or location.");
        return b.ToString();
    }

    /// <summary>
    /// Renders the section for a plain list of compiled rules, with the service's
    /// capability index and no template expansion.
    /// </summary>
    private string BuildRuleContextSection(IReadOnlyList<CompiledRule> matchedRules)
        => BuildRuleContextSection(
            matchedRules,
            _pluginCapabilityIndex,
            null,
            null);

    /// <summary>
    /// The per-rule <see cref="TemplateContext"/> for one match: the firing clock, the
    /// matched path, the capture groups, and the matched item (so <c>{item.*}</c> and
    /// <c>{time}</c> resolve). This collapsed the two verbatim copies
    /// <c>BuildRuleContextSection</c> and <c>ExtractExpectedOutputs</c> carried: the
    /// turn-1 named path and the watch must resolve against the SAME context,
    /// or the named path and the verified path diverge on any <c>{capture}</c> /
    /// <c>{item.*}</c> token. Pure - no host state, no I/O.
    /// </summary>
    private static TemplateContext BuildPerRuleTemplateContext(
        TriggerRuleMatch match, DateTimeOffset firedAt)
        => new(
            firedAt,
            match.MatchedPath,
            match.CaptureGroups.Count > 0 ? match.CaptureGroups : null,
            match.Item);

    /// <summary>
    /// The owed subset of an expanded-output watch set: rows whose write the orchestrator
    /// WATCHES - every row NOT declared <see cref="ExpectedRuleOutput.Optional"/> - except
    /// those an ALTERNATIVE GROUP already settles. Once any non-optional row of a group
    /// has reached its disk predicate (<paramref name="written"/>), every row of that
    /// group is dropped - "exactly one of these shall settle the rule". Rows with
    /// no group are always owed.
    /// <para>
    /// Static seam: the firing path closes the watch's verify-predicate over
    /// <see cref="IExecutionWatchCoordinator.HasPendingWritesUnder"/>; tests drive the set
    /// algebra with a plain delegate (Fail-Partial - fidelity must be OBSERVABLE, and this
    /// derivation is tested in isolation).
    /// </para>
    /// </summary>
    internal static IReadOnlyList<ExpectedRuleOutput> OwedOutputs(
        IReadOnlyList<ExpectedRuleOutput> expectedOutputs, Func<ExpectedRuleOutput, bool> written)
    {
        // Optional rows are never owed, and because settled groups are taken from this list, they
        // cannot settle a group either. Example: A and B in group g, C ungrouped, A written; the
        // result is [C].
        var owed = expectedOutputs.Where(e => !e.Optional).ToList();
        var settled = owed
            .Where(e => e.AlternativeGroup is not null && written(e))
            .Select(e => e.AlternativeGroup!)
            .ToHashSet(StringComparer.Ordinal);
        // When no group is settled, the owed list is returned unfiltered.
        return settled.Count == 0
            ? owed
            : owed.Where(e => e.AlternativeGroup is null
                || !settled.Contains(e.AlternativeGroup)).ToList();
    }

    /// <summary>
    /// The same outputs as ExtractExpectedOutputs, without the matches. Order and de-duplication
    /// are therefore identical.
    /// </summary>
    internal static IReadOnlyList<ExpectedRuleOutput> ExtractExpectedOutputPaths(
        IReadOnlyList<TriggerRuleMatch> matches,
        IOutputTemplateExpander? templateExpander,
        DateTimeOffset firedAt,
        string agentFolderPath,
        ILogger? logger = null)
        => ExtractExpectedOutputs(matches, templateExpander, firedAt, agentFolderPath, logger)
            .Select(static x => x.Output)
            .ToList();

    /// <summary>
    /// Every expanded rule output the firing names, as (match, output) pairs.
    /// <see cref="ExtractExpectedOutputPaths"/> keeps only the outputs; the per-match
    /// lineage keeps the pairs.
    /// <para>
    /// The expander + disk-watch half of the turn-1 surface
    /// ("What must be true?" - the expanded-output + disk-predicate watch the system put in
    /// place). Every matched rule whose
    /// <see cref="CompiledRule.OutputTemplate"/> is set expands to the output path the
    /// agent owes this turn - ALL of the rule's expanded paths, never only the first: a
    /// rule whose single template expands to N distinct paths (per-file tokens over N
    /// matched paths) and a rule whose N matched paths each carry their own template
    /// each owe all N. One
    /// <see cref="ExpectedRuleOutput"/> is returned per (match path, expanded output) pair,
    /// in first-appearance order; per-file tokens expand through
    /// <see cref="BuildPerRuleTemplateContext"/> against the SAME matched path
    /// the rule context above just named, so the disk-predicate watch verifies EXACTLY
    /// the paths the rule context told the agent to write - one shared expander, one match
    /// set, no read-path twin to drift from.
    /// </para>
    /// An output template carrying a token
    /// the runtime cannot expand (see <see cref="OutputTemplateTokens.Unresolved"/>)
    /// expands to NO watchable path - and is logged here rather than silently dropped.
    /// </summary>
    internal static IReadOnlyList<(TriggerRuleMatch Match, ExpectedRuleOutput Output)>
        ExtractExpectedOutputs(
            IReadOnlyList<TriggerRuleMatch> matches,
            IOutputTemplateExpander? templateExpander,
            DateTimeOffset firedAt,
            string agentFolderPath,
            ILogger? logger = null)
    {
        // Without an expander, nothing is watched and no rule output is owed.
        if (templateExpander is null) return [];
        // Allocated only once a first output is found, so the common no-template case returns the
        // shared empty result.
        List<(TriggerRuleMatch, ExpectedRuleOutput)>? expected = null;
        // The watch set is keyed by RULE and path. Distinct RULES matching one
        // item that expand to the SAME resolved path are two independent watches and
        // both keep theirs.
        var seen = new HashSet<(string RuleId, string Path)>();
        foreach (var match in matches.SelectMany(static m => m.PerFile))
        {
            var rule = match.Rule;
            if (string.IsNullOrWhiteSpace(rule.OutputTemplate)) continue;
            // Expand against the CURRENT match's
            // context - the SAME path and capture groups the matched-rules prose above
            // just named - so the turn-1 named path, an each-matched-object per-item
            // template, and the watched path are one and the same, not a duplicate twist.
            var ctx = BuildPerRuleTemplateContext(match, firedAt);
            var expanded = templateExpander.Expand(rule.OutputTemplate, ctx);
            var unresolved = OutputTemplateTokens.Unresolved(expanded);
            if (unresolved.Count > 0)
            {
                // An unexpandable token leaves no watchable path; it is
                // logged rather than silently dropped.
                if (logger is not null)
                    LogRuleOutputTemplateUnresolvable(
                        logger, rule.Id, rule.OutputTemplate, string.Join(", ", unresolved));
                continue;
            }
            // Path.Combine ignores the agent folder when the expanded value is already rooted.
            var resolvedPath = Path.Combine(agentFolderPath, expanded);
            // The key is the rule plus the normalized path. The first occurrence wins, which keeps
            // first-appearance order, and the same path under two rules is kept twice.
            if (!seen.Add((rule.Id, PendingWriteRegistry.NormalizePath(resolvedPath)))) continue;
            (expected ??= []).Add((match, new ExpectedRuleOutput(
                rule.Id,
                resolvedPath,
                rule.AlternativeGroup,
                rule.OutputOptional || !string.IsNullOrWhiteSpace(rule.When))));
        }
        return expected ?? [];
    }

    /// <summary>
    /// Attach the turn's graph lineage to its delegation chain. The expected
    /// output paths are derived through the SAME expander the prose and the watch
    /// use (<see cref="BuildRuleContextSection(IReadOnlyList{TriggerRuleMatch}, PluginCapabilityIndex?, IOutputTemplateExpander?, DateTimeOffset?)"/>),
    /// so a graph edge can never name a different path than the instruction the agent was
    /// given. A turn with no active matches carries no lineage.
    /// </summary>
    private DelegationChain WithRuleLineage(
        DelegationChain chain,
        string agentId,
        string agentFolderPath,
        IReadOnlyList<TriggerRuleMatch> activeMatches,
        IReadOnlyList<FileChangeInfo> changes,
        DateTimeOffset firedAt)
    {
        // No matches means the chain is returned unchanged, without even an empty lineage.
        if (activeMatches.Count == 0) return chain;
        // Per match, not per rule: the source changes are carried through from
        // the event, so the pair keeps which item fed which output - the per-item
        // lineage needed to compose a per-item proof row.
        var expectedOutputs = ExtractExpectedOutputs(
            activeMatches, _templateExpander, firedAt, agentFolderPath)
            .Select(x => (x.Match, x.Output.ResolvedPath)).ToList();
        var lineage = RuleLineage.Plan(agentId, agentFolderPath, expectedOutputs, activeMatches, changes);
        return chain with { Lineage = lineage };
    }

    /// <summary>
    /// A rule output template carries a token
    /// the runtime cannot expand - no path is computable for it this turn, so no
    /// record can form (the dispatch ledger then credits the rule on completion alone, the declared
    /// fallback). Logged as a warning, not debug: the rule named a deliverable the system
    /// cannot see.
    /// </summary>
    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "RULE-LANE-2: rule={RuleId} output_template '{Template}' carries token(s) [{Tokens}] the runtime cannot expand — no expected path for this rule this turn; RP-5 credits it on completion alone")]
    static partial void LogRuleOutputTemplateUnresolvable(
        ILogger logger, string ruleId, string template, string tokens);

    /// <summary>
    /// The turn wrote the rule's expected
    /// output path.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information,
        Message = "RULE-LANE-2: rule={RuleId} output-template match — agent={AgentId}, execution={ExecutionId}, expected={ExpectedPath}")]
    private partial void LogRuleOutputMatch(string ruleId, string agentId, string executionId, string expectedPath);

    /// <summary>
    /// The Mismatch case - the turn wrote no object at the rule's expected path;
    /// the paths it did write are named alongside.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning,
        Message = "RULE-LANE-2: rule={RuleId} output-template MISMATCH (the run is Unfulfilled unless the file is on disk: rule_output_missing) — agent={AgentId}, execution={ExecutionId}, expected={ExpectedPath}, actualWrites={ActualWrites}")]
    private partial void LogRuleOutputMismatch(string ruleId, string agentId, string executionId, string expectedPath, string actualWrites);

    /// <summary>
    /// The turn-complete hook. For each
    /// owed rule-expected path, log whether the turn wrote it (info) or not (warning) as ONE
    /// event naming the rule, the agent, the execution and the expected path.
    /// </summary>
    private void RecordRuleLaneOutputMismatches(
        string agentId,
        string executionId,
        IReadOnlyList<ExpectedRuleOutput> expectedOutputs,
        IReadOnlyList<string> writtenPaths)
    {
        if (expectedOutputs.Count == 0) return;
        // Only owed outputs are reported: optional rows and rows of an already-settled
        // alternative group are left out.
        var writtenPath = writtenPaths.Count > 0 ? string.Join(", ", writtenPaths) : "(none)";
        // The same written-check settles groups. A settled group's rows, including the one that
        // was written, therefore produce no log line at all.
        foreach (var expected in OwedOutputs(expectedOutputs, expected
                     => WasExpectedPathWritten(expected, writtenPaths)))
        {
            if (WasExpectedPathWritten(expected, writtenPaths))
                LogRuleOutputMatch(expected.RuleId, agentId, executionId, expected.ResolvedPath);
            else if (!expected.Optional)
                LogRuleOutputMismatch(expected.RuleId, agentId, executionId, expected.ResolvedPath, writtenPath);
        }
    }

    /// <summary>
    /// Case-insensitive output-path match. Static for direct unit testing.
    /// </summary>
    internal static bool WasExpectedPathWritten(
        ExpectedRuleOutput expected,
        IReadOnlyList<string> writtenPaths)
    {
        // Both sides go through the same normalization before the case-insensitive compare.
        // Example: a written path that differs only in case from the expected path counts as
        // written.
        var norm = PendingWriteRegistry.NormalizePath(expected.ResolvedPath);
        foreach (var p in writtenPaths)
        {
            if (string.Equals(PendingWriteRegistry.NormalizePath(p), norm, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Photo metadata operator-intent: the capture date, GPS
    /// location, and camera model of a photo change, as directive lines. Empty for
    /// anything not a photo, for a deleted photo, and for a photo not yet on disk
    /// (a watcher Created event can beat the camera's final write). Best-effort by
    /// construction - one photo that cannot be parsed must not abort a directive
    /// over many changes ("best effort; a clear answer"), so every read
    /// failure degrades to no facts for that file.
    /// </summary>
    internal static IEnumerable<string> PhotoFactLines(FileChangeInfo change)
    {
        // These checks come before any read, so a deleted photo, a non-photo, or a photo not yet
        // on disk costs no metadata parse.
        if (string.Equals(change.ChangeType, "Deleted", StringComparison.OrdinalIgnoreCase)
            || !PhotoProperties.IsPhoto(change.Path)
            || !File.Exists(change.Path))
            return [];

        PhotoProperties.Facts facts;
        try
        {
            facts = PhotoProperties.Read(change.Path);
        }
        // MetadataExtractor wraps a truncated container, an intact-but-unsupported
        // form, and inconsistent IFD pointers in one exception family.
        catch (Exception ex) when (
            ex is MetadataExtractor.ImageProcessingException
            or IOException
            or UnauthorizedAccessException)
        {
            return [];
        }

        // Decision tree, honest form: the recorded capture date when present, the
        // file's last-write fact when not - labelled with the basis it actually is (a
        // screenshot's real EXIF carries neither date tag).
        var lastWrite = File.GetLastWriteTime(change.Path);
        var taken = facts.TakenText is { } captured
            ? "Date taken (recorded in the photo): " + captured
            : string.Create(CultureInfo.InvariantCulture,
                $"Date taken (recorded in the photo): none - the file was last modified {lastWrite:yyyy-MM-dd HH:mm:ss}");
        var location = "Location (recorded in the photo): " + (facts.LocationText ?? "none");
        // The camera line appears only when the photo records a model. Date and location lines are
        // always present, using "none" when missing.
        return facts.Camera is { } model
            ? [taken, location, "Camera (recorded in the photo): " + model]
            : [taken, location];
    }

    internal static async Task<string?> OwnerInstructionsAsync(
        WorkingAgentEntry agent, string? ruleContext)
    {
        var sb = new StringBuilder();
        // Fixed order: global instructions, then folder instructions, then the rule context.
        if (await DotFilerManager.ReadGlobalAgentsMdAsync() is { } global
            && !string.IsNullOrWhiteSpace(global))
        {
            sb.AppendLine("## Global Instructions");
            sb.AppendLine(global);
            sb.AppendLine();
        }

        // A failed folder read is swallowed, so the prompt is built from whatever else is present.
        if (DotFilerManager.Exists(agent.FolderPath))
        {
            try
            {
                if (await DotFilerManager.ReadAgentsMdAsync(agent.FolderPath) is { } folder
                    && !string.IsNullOrWhiteSpace(folder))
                {
                    sb.AppendLine("## Folder Instructions");
                    sb.AppendLine(folder);
                    sb.AppendLine();
                }
            }
            catch
            {
                // no agents.md yet
            }
        }

        if (!string.IsNullOrWhiteSpace(ruleContext))
        {
            sb.AppendLine(ruleContext);
            sb.AppendLine();
        }

        // Null when no section was written, rather than an empty string.
        return sb.Length == 0 ? null : sb.ToString();
    }

    internal static async Task<RunPrompt> BuildFileChangePrompt(
        WorkingAgentEntry agent, List<FileChangeInfo> changes, string? ruleContext = null)
    {
        var owner = await OwnerInstructionsAsync(agent, ruleContext);
        var sb = new StringBuilder();
        sb.AppendLine("## File Changes Detected");
        sb.AppendLine();
        sb.AppendLine(CultureInfo.InvariantCulture, $"Folder: {agent.FolderPath}");
        sb.AppendLine(CultureInfo.InvariantCulture, $"Changes ({changes.Count}):");
        foreach (var change in changes)
        {
            sb.AppendLine(CultureInfo.InvariantCulture, $"- [{change.ChangeType}] {change.Path}");
            // Photo facts only while the change list stays small.
            if (changes.Count <= MaxPhotoFactsPerPrompt)
            {
                foreach (var fact in PhotoFactLines(change))
                    sb.AppendLine(CultureInfo.InvariantCulture, $"  {fact}");
            }
        }
        sb.AppendLine();
        if (string.IsNullOrWhiteSpace(ruleContext))
            sb.AppendLine("Please process these file changes according to the instructions above.");
        else
        {
            sb.AppendLine("Process these file changes using the matched rules and capabilities above.");
            sb.AppendLine();
            sb.AppendLine("Action directive:");
            sb.AppendLine("- Invoke the tools listed under **Suggested tools** to perform the action. Do not describe the action in prose — execute it.");
            // This label must match the single-path line BuildRuleContextSection writes, or the
            // directive points at nothing.
            sb.AppendLine("- Use the expanded output path (`**Output path (expanded):**`) as the target for any file write.");
            sb.AppendLine("- Respond with a short confirmation only after the tools have produced a result.");
        }
        return new RunPrompt(owner, sb.ToString());
    }

    private static async Task<RunPrompt> BuildSchedulePrompt(
        WorkingAgentEntry agent, string scheduleName, string? ruleContext = null, string? taskPrompt = null)
    {
        var owner = await OwnerInstructionsAsync(agent, ruleContext);
        var sb = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(taskPrompt))
        {
            sb.AppendLine("## Scheduled Task Instructions");
            sb.AppendLine(taskPrompt);
            sb.AppendLine();
        }
        sb.AppendLine("## Scheduled Task");
        sb.AppendLine();
        sb.AppendLine(CultureInfo.InvariantCulture, $"Folder: {agent.FolderPath}");
        sb.AppendLine(CultureInfo.InvariantCulture, $"Schedule: {scheduleName}");
        sb.AppendLine(CultureInfo.InvariantCulture,
            $"Triggered at: {LocalClock.Describe(DateTimeOffset.UtcNow, TimeZoneInfo.Local)}");
        sb.AppendLine();
        // A task prompt decides the closing line even when a rule context is also present.
        if (!string.IsNullOrWhiteSpace(taskPrompt))
            sb.AppendLine("Execute the scheduled task instructions above.");
        else if (string.IsNullOrWhiteSpace(ruleContext))
            sb.AppendLine("Please execute the scheduled task according to the instructions above.");
        else
            sb.AppendLine("Execute the scheduled task using the matched rules and capabilities above.");
        return new RunPrompt(owner, sb.ToString());
    }

    private static async Task<RunPrompt> BuildManualPrompt(
        WorkingAgentEntry agent, string? ruleContext = null)
    {
        var owner = await OwnerInstructionsAsync(agent, ruleContext);
        var sb = new StringBuilder();
        sb.AppendLine("## Manual Trigger");
        sb.AppendLine();
        sb.AppendLine(CultureInfo.InvariantCulture, $"Folder: {agent.FolderPath}");
        sb.AppendLine(CultureInfo.InvariantCulture,
            $"Triggered at: {LocalClock.Describe(DateTimeOffset.UtcNow, TimeZoneInfo.Local)}");
        sb.AppendLine();
        sb.AppendLine(string.IsNullOrWhiteSpace(ruleContext)
            ? "Please review the folder and execute any pending tasks according to the instructions above."
            : "Review the folder and execute pending tasks using the matched rules and capabilities above.");
        return new RunPrompt(owner, sb.ToString());
    }

    private static async Task<RunPrompt> BuildInboundPrompt(
        WorkingAgentEntry agent, TriggerEnvelope.Inbound envelope, string? ruleContext = null)
    {
        var owner = await OwnerInstructionsAsync(agent, ruleContext);
        var sb = new StringBuilder();
        sb.AppendLine("## Inbound Message");
        sb.AppendLine();
        sb.AppendLine(CultureInfo.InvariantCulture, $"Folder: {agent.FolderPath}");
        sb.AppendLine(CultureInfo.InvariantCulture, $"Channel: {envelope.ChannelId}");
        sb.AppendLine(CultureInfo.InvariantCulture, $"Source: {envelope.SourcePlugin}");
        sb.AppendLine(CultureInfo.InvariantCulture, $"Message id: {envelope.MessageId}");
        // The "O" format is the round-trip form and keeps the offset.
        sb.AppendLine(CultureInfo.InvariantCulture, $"Received at: {envelope.TriggeredAt:O}");
        // Sender and subject pass through ContextInbound and stay on one line each. The message
        // content below is appended as received.
        foreach (var line in InboundSenderLines(envelope))
            sb.AppendLine(line);
        sb.AppendLine();
        sb.AppendLine("The following message came in through the channel above. Treat it as a direct request to this folder's working agent and act on it according to the instructions above (if any).");
        sb.AppendLine();
        sb.AppendLine("## Message content");
        sb.AppendLine();
        sb.AppendLine(envelope.Content);
        return new RunPrompt(owner, sb.ToString());
    }

    /// <summary>
    /// The sender header lines of an inbound prompt: the sender and the subject, each
    /// cleaned and left out when nothing remains. One shared seam for build site and
    /// test; static, state-free.
    /// </summary>
    internal static IEnumerable<string> InboundSenderLines(TriggerEnvelope.Inbound envelope)
    {
        if (ContextInbound(envelope.Sender) is { } sender) yield return "From: " + sender;
        if (ContextInbound(envelope.Subject) is { } subject) yield return "Subject: " + subject;
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Agent {AgentId} is not active, skipping trigger")]
    private partial void LogAgentNotActive(string agentId);
}
