using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Extensions.FileSystemGlobbing;
using Microsoft.Extensions.Logging;
using DalraDex.Mcp.WorkingAgent.CompiledRules;
using DalraDex.Mcp.WorkingAgent.Pipeline;

namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// Read-only backlog check for <see cref="AgentTriggerService.RecoverPendingAsync"/> (Bug 22).
/// Re-uses the precise path/necessity/dedup machinery via
/// <see cref="AgentTriggerService.ComputeDispatchHashesAsync"/> per candidate file to judge whether the file has
/// already been processed, with a cheap prefilter (last-write after the agent last started watching) that keeps
/// the hashing bounded (<see cref="MaxPending"/> cap). This never triggers anything; it only reports files the
/// agent must process.
/// </summary>
internal static class PendingTriggerScanner
{
    /// <summary>Hard cap on pending files reported per agent. A matching bulk load is immediately backed by file-change tasks (see <see cref="AgentTriggerService.RecoverPendingAsync"/>), so nothing is dropped visibly; the queue triages the remainder.</summary>
    internal const int MaxPending = 100;

    /// <summary>Hard cap on files examined per agent scan, a cost bound for huge repositories (the prefilter still runs before any hashing).</summary>
    internal const int MaxScanned = 5000;

    /// <summary>
    /// Write/output attribution slack (Bug 26/31): file writes hitting an out-of-process CLI agent's folder are
    /// attributed to a run's <see cref="AgentExecutionEntry.FilesWritten"/> slightly after the run completes (a few
    /// seconds), so a file last written within the slack after a run's <see cref="AgentExecutionEntry.CompletedAt"/>
    /// is treated as that run's output (process-time read-back by the recover path the same way).
    /// </summary>
    internal static readonly TimeSpan WriteClockSlack = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Result of a scan.
    /// </summary>
    /// <param name="CanJudge">
    /// <see langword="false"/> when pending files cannot be judged: the agent has no compiled rules and no run
    /// history was supplied or usable (callers fall back to their own handling).
    /// </param>
    /// <param name="Files">Files that still need matching, in enumeration order, capped at <see cref="MaxPending"/>.</param>
    /// <param name="Capped"><see langword="true"/> when enumeration stopped early at the scan or pending cap.</param>
    internal sealed record Result(bool CanJudge, IReadOnlyList<string> Files, bool Capped);

    /// <summary>
    /// Run history of an agent without compiled rules.
    /// </summary>
    /// <param name="HasInstructions">Whether the agent has instructions.</param>
    /// <param name="FileChangeRuns">The agent's file-change runs.</param>
    internal sealed record RuleLessHistory(bool HasInstructions, IReadOnlyList<AgentExecutionEntry> FileChangeRuns);

    /// <summary>
    /// Scans <see cref="WorkingAgentEntry.FolderPath"/> for files matching the agent's rules that still need the
    /// agent to process them: written after the agent's <see cref="WorkingAgentEntry.CreatedAt"/>, passing the
    /// rules' path, necessity, and dedup gates. Cost-bounded by a last-write prefilter before hashing.
    /// </summary>
    /// <returns>
    /// When the agent has no compiled rules: a rule-less scan if <paramref name="ruleLess"/> has instructions;
    /// otherwise an empty result whose <see cref="Result.CanJudge"/> is <see langword="true"/> only when a
    /// history without instructions was supplied.
    /// </returns>
    internal static async Task<Result> ScanAsync(
        WorkingAgentEntry agent,
        CompiledRulesReader rulesReader,
        IReadOnlyList<string> ignorePatterns,
        bool recursive,
        ILogger logger,
        CancellationToken ct,
        RuleLessHistory? ruleLess = null)
    {
        // A missing rules document and one with zero rules both take the rule-less path below.
        var doc = rulesReader.TryLoad(agent.FolderPath);
        if (doc is null || doc.Rules.Count == 0)
        {
            // No rules: with Instructions, pending means "newer than the file-change runs, plus a quieter period"
            // (the rule-less run contract). Without Instructions nothing is pending; without any history the
            // caller cannot rely on a judgement.
            var effectiveRuleLess = ruleLess is { HasInstructions: true } ? ruleLess : null;
            // A null history gives CanJudge false; a history without instructions gives CanJudge
            // true with no files, because nothing is pending for such an agent.
            return effectiveRuleLess is null
                ? new Result(CanJudge: ruleLess is { HasInstructions: false }, Array.Empty<string>(), Capped: false)
                : ScanRuleLess(agent, effectiveRuleLess.FileChangeRuns, ignorePatterns, recursive, ct);
        }

        // Ignore patterns are matched against the slash-separated path relative to the agent
        // folder.
        var ignore = new Matcher();
        foreach (var pattern in ignorePatterns)
        {
            ignore.AddInclude(pattern);
        }

        var pending = new List<string>();
        var scanned = 0;
        var capped = false;
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = recursive,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
        };

        // Hidden and System entries and inaccessible directories are skipped by the enumeration
        // itself and never count toward MaxScanned.
        foreach (var path in Directory.EnumerateFiles(agent.FolderPath, "*", options))
        {
            ct.ThrowIfCancellationRequested();
            // Every enumerated file counts here, including ignored and prefiltered ones, so
            // MaxScanned bounds enumeration rather than hashing. The check runs before the current
            // path is judged, so the file that trips a cap is not examined, and Capped is set only
            // when another file follows the 100th pending one.
            if (++scanned > MaxScanned || pending.Count >= MaxPending)
            {
                capped = true;
                break;
            }

            // Backslashes become '/' so the .filer segment check and the glob patterns see the
            // same form on every platform.
            var relative = Path.GetRelativePath(agent.FolderPath, path).Replace('\\', '/');
            if (IsInsideDotFiler(relative) || ignore.Match(relative).HasMatches)
            {
                continue;
            }

            DateTimeOffset lastWrite;
            try
            {
                // A file that vanished before this call does not throw: the API returns a fixed
                // earliest timestamp, which the CreatedAt check below drops.
                lastWrite = (DateTimeOffset)File.GetLastWriteTimeUtc(path);
            }
            catch (IOException)
            {
                continue; // unreadable or vanished mid-scan: not a pending candidate.
            }

            // This check runs before rule matching and hashing, so older files cost no I/O beyond
            // reading their timestamp.
            if (lastWrite < agent.CreatedAt)
            {
                continue; // written before the agent last started watching.
            }

            // Hash only agent-matched files: the detector's hash set is scoped to compiled-rule matches (see
            // ComputeDispatchHashesAsync), so a watched-but-unmatched file (`.txt`, `README.md`, ...) is excluded.
            var probeEvent = new TriggerEnvelope.FileEvent(
                agent.Id,
                DateTimeOffset.UtcNow,
                new[] { new FileChangeInfo(path, "Created") });
            // A synthetic single-path "Created" event lets the matcher used for live events decide
            // whether the rules select this file.
            var probeMatches = TriggerRuleMatcher.MatchWithCaptures(doc, probeEvent, agent.FolderPath);
            if (probeMatches.Count == 0)
            {
                continue;
            }

            // Hashing is awaited one file at a time; its total cost is bounded by MaxScanned and
            // MaxPending.
            var plan = await AgentTriggerService.ComputeDispatchHashesAsync(agent.FolderPath, probeMatches, logger, ct);
            if (plan.HasRunnable)
            {
                pending.Add(path); // should still be processed.
            }
        }

        // CanJudge stays true even when Capped, so callers must read Capped to know the list may
        // be partial.
        return new Result(CanJudge: true, pending, Capped: capped);
    }

    /// <summary>
    /// Rule-less backlog scan (Bug 32; no compiled rules): a file is pending when it was written after the earliest
    /// run that recorded <see cref="AgentExecutionEntry.FilesWritten"/> (and after the agent's
    /// <see cref="WorkingAgentEntry.CreatedAt"/>), is not a path a run declared as its output, and is not a trigger
    /// file a completed run consumed, each within a quieter period (<see cref="WriteClockSlack"/>). Files matching
    /// ignore patterns are skipped. Cost-bounded by the enumeration caps before any per-file logic.
    /// </summary>
    internal static Result ScanRuleLess(
        WorkingAgentEntry agent,
        IReadOnlyList<AgentExecutionEntry> runs,
        IReadOnlyList<string> ignorePatterns,
        bool recursive,
        CancellationToken ct)
    {
        // Only runs with a FilesWritten list, even an empty one, can set the baseline. Min over
        // nullable values yields null for an empty sequence, which is the no-usable-history case.
        // The scan floor is then the later of this baseline and CreatedAt.
        var baseline = runs
            .Where(r => r.FilesWritten is not null)
            .Select(r => (DateTimeOffset?)r.TriggeredAt)
            .Min();
        if (baseline is null)
        {
            return new Result(CanJudge: false, Array.Empty<string>(), Capped: false); // no usable history: cannot judge.
        }

        // Writes are only attributed from `CreatedAt` onward (`ReadOutputFiles`); older history cannot answer.
        var since = baseline.Value > agent.CreatedAt ? baseline.Value : agent.CreatedAt;

        // Newest declared-write time per path, and newest completed trigger per input file, across file-change runs.
        var comparer = StringComparer.OrdinalIgnoreCase;
        var outputWrites = new Dictionary<string, DateTimeOffset>(comparer);
        var consumed = new Dictionary<string, DateTimeOffset>(comparer);
        foreach (var run in runs)
        {
            // A run with no CompletedAt is settled at its TriggeredAt.
            var settled = run.CompletedAt ?? run.TriggeredAt;
            // A null FilesWritten contributes no outputs, but a completed run still counts as
            // consuming its trigger files below.
            foreach (var file in run.FilesWritten ?? new List<string>())
            {
                // Keeps the newest settle time per path, so the slack is measured from the latest
                // run that declared it.
                if (!outputWrites.TryGetValue(file, out var seen) || settled > seen)
                {
                    outputWrites[file] = settled;
                }
            }
            // Only completed runs consume their inputs; inputs of runs with any other status can
            // still be reported as pending.
            if (run.Status == AgentExecutionStatus.Completed)
            {
                foreach (var file in TriggerFilePaths(run.TriggerFiles))
                {
                    // Consumption is stamped with TriggeredAt, not CompletedAt, so an edit made
                    // during a run more than the slack after it was triggered still counts as
                    // pending.
                    if (!consumed.TryGetValue(file, out var seen) || run.TriggeredAt > seen)
                    {
                        consumed[file] = run.TriggeredAt;
                    }
                }
            }
        }

        var ignore = new Matcher();
        foreach (var pattern in ignorePatterns)
        {
            ignore.AddInclude(pattern);
        }

        var pending = new List<string>();
        var scanned = 0;
        var capped = false;
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = recursive,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
        };

        foreach (var path in Directory.EnumerateFiles(agent.FolderPath, "*", options))
        {
            ct.ThrowIfCancellationRequested();
            // Same cap rule as the rule-based scan: the file that trips a cap is not examined.
            if (++scanned > MaxScanned || pending.Count >= MaxPending)
            {
                capped = true;
                break;
            }

            var relative = Path.GetRelativePath(agent.FolderPath, path).Replace('\\', '/');
            if (IsInsideDotFiler(relative) || ignore.Match(relative).HasMatches)
            {
                continue;
            }

            DateTimeOffset lastWrite;
            try
            {
                lastWrite = File.GetLastWriteTimeUtc(path);
            }
            catch (IOException)
            {
                continue; // unreadable or vanished mid-scan: not a pending candidate.
            }

            if (lastWrite < since)
            {
                continue; // predates the history the baseline run can vouch for.
            }
            // Keys are compared with the full enumerated path, case-insensitively. Example: the
            // declaring run settled at T; a file last written at T+3s is taken as its output and
            // skipped, one written at T+6s is pending.
            if (outputWrites.TryGetValue(path, out var declared) && lastWrite <= declared + WriteClockSlack)
            {
                continue; // the run declared this path as its output (process-time, not one edit).
            }
            // Example: the newest completed run consuming this file triggered at T; a write at
            // T+5s is still covered, a write at T+6s is a later edit and stays pending.
            if (consumed.TryGetValue(path, out var consumedAt) && consumedAt + WriteClockSlack >= lastWrite)
            {
                continue; // the newest completed file-change run consumed this edit.
            }

            pending.Add(path);
        }

        return new Result(CanJudge: true, pending, Capped: capped);
    }

    /// <summary>Extracts the paths from a run's <c>FileDisplay</c>-joined <see cref="AgentExecutionEntry.TriggerFiles"/> ("required: path" / "prompt: path").</summary>
    internal static IEnumerable<string> TriggerFilePaths(string? triggerFiles)
    {
        if (string.IsNullOrEmpty(triggerFiles))
        {
            yield break;
        }
        // Each non-empty trimmed line yields the text after its first ": ", e.g. "required:
        // docs/a.md" gives "docs/a.md"; a line without ": " is returned whole.
        foreach (var line in triggerFiles.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var separator = line.IndexOf(": ", StringComparison.Ordinal);
            yield return separator < 0 ? line : line[(separator + 2)..];
        }
    }

    /// <summary>
    /// Any segment equal to ".filer" in any letter case excludes the file at any depth, e.g.
    /// "x/.FILER/y.txt".
    /// </summary>
    private static bool IsInsideDotFiler(string relative) =>
        relative.Split('/').Any(segment => string.Equals(segment, ".filer", StringComparison.OrdinalIgnoreCase));
}
