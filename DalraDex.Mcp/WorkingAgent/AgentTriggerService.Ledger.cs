/*
 * Records trigger and delegation events in the SQLite pipeline ledger kept in an agent's folder.
 * Each writer builds a LedgerEntry stamped with UTC time, agent id, trigger type, an "Allow" guard
 * decision, origin kind and optional model identity. It then opens a SqlitePipelineLedger on the
 * relevant folder and appends the entry. One delegation can be recorded from both sides: an
 * "incoming" entry in the child's folder and an "outgoing" entry in the parent's. All four writers
 * catch every exception, cancellation included, and only log it when a logger is supplied, so
 * ledger failures never reach the caller.
 */
using System.Text.Json;
using DalraDex.Mcp.WorkingAgent.CompiledRules;
using DalraDex.Mcp.WorkingAgent.Delegation;
using DalraDex.Mcp.WorkingAgent.Pipeline;
using Microsoft.Extensions.DependencyInjection;

namespace DalraDex.Mcp.WorkingAgent;

public sealed partial class AgentTriggerService : ITriggerEnvelopeHandler, SelfHealing.IAgentEventPublisher
{
    /// <summary>
    /// Writes one entry per match that has a matched path, a rule hash and a file hash keyed by
    /// (rule id, path). Matches missing any of these are dropped without notice, and all entries go
    /// through one ledger instance.
    /// </summary>
    private static async Task WriteFileLedgerEntriesAsync(
        IReadOnlyList<TriggerRuleMatch> matches,
        Dictionary<string, string> ruleHashes,
        IReadOnlyDictionary<(string, string), string> fileHashes,
        DalraDex.Mcp.WorkingAgent.Delegation.DelegationChain? chain,
        string agentId,
        ModelIdentity? model,
        string folderPath,
        Microsoft.Extensions.Logging.ILogger? logger,
        CancellationToken ct)
    {
        // With no rule hashes no match can qualify, so the method returns before opening the
        // ledger.
        if (ruleHashes.Count == 0)
            return;

        var depth = chain?.Depth ?? 0;
        var rootAgentId = chain?.RootAgentId;
        var isDelegatedChild = chain?.IsDelegatedChild ?? false;
        // Only a delegated child is labelled "delegation"; a chain that is present but not
        // delegated still counts as "file".
        var originKind = isDelegatedChild ? "delegation" : "file";

        try
        {
            await using var ledger = new SqlitePipelineLedger(folderPath);
            // SelectMany over a one-element or empty array filters and projects in one step. For
            // example, a match for rule "r1" at "a.txt" yields (match, "h") when fileHashes holds
            // ("r1","a.txt") = "h". It yields nothing when that key is absent.
            var hashedMatches = matches
                .Where(m => m.MatchedPath is not null && ruleHashes.ContainsKey(m.Rule.Id))
                .SelectMany(m => fileHashes.TryGetValue((m.Rule.Id, m.MatchedPath!), out var hash)
                    ? new[] { (m, hash) }
                    : Array.Empty<(TriggerRuleMatch, string)>());
            foreach (var (match, contentHash) in hashedMatches)
            {
                var entry = new LedgerEntry
                {
                    Timestamp = DateTimeOffset.UtcNow,
                    AgentId = agentId,
                    TriggerType = "file_change",
                    Path = match.MatchedPath,
                    RuleId = match.Rule.Id,
                    ContentHash = contentHash,
                    Action = match.Rule.Action,
                    GuardDecision = "Allow",
                    OriginKind = originKind,
                    Depth = depth,
                    ModelProvider = model?.Provider,
                    ModelId = model?.ModelId
                };
                // Delegation metadata is added only when the root agent is known; Depth is set on
                // the entry in every case.
                if (isDelegatedChild && rootAgentId is not null)
                {
                    entry.Metadata["delegation_root_agent_id"] = rootAgentId;
                    // Invariant culture keeps the stored depth text identical whatever the process
                    // locale.
                    entry.Metadata["delegation_depth"] = depth.ToString(
                        System.Globalization.CultureInfo.InvariantCulture);
                }
                // An exception from any append jumps to the catch, so matches later in the
                // sequence get no entry.
                await ledger.AppendAsync(entry, ct);
            }
        }
        catch (Exception ex)
        {
            if (logger is not null)
                LogLedgerWriteFailedStatic(logger, ex, agentId);
        }
    }

    /// <summary>
    /// Writes at most one entry per inbound message; a null or blank MessageId produces no entry.
    /// Origin here is decided by depth &gt; 0 rather than by IsDelegatedChild.
    /// </summary>
    private static async Task WriteInboundLedgerEntryAsync(
        TriggerEnvelope.Inbound envelope,
        DalraDex.Mcp.WorkingAgent.Delegation.DelegationChain? chain,
        string agentId,
        ModelIdentity? model,
        string folderPath,
        Microsoft.Extensions.Logging.ILogger? logger,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(envelope.MessageId))
            return;

        try
        {
            var depth = chain?.Depth ?? 0;
            var entry = new LedgerEntry
            {
                Timestamp = DateTimeOffset.UtcNow,
                AgentId = agentId,
                TriggerType = "inbound",
                ChannelId = envelope.ChannelId,
                SourcePlugin = envelope.SourcePlugin,
                MessageId = envelope.MessageId,
                GuardDecision = "Allow",
                OriginKind = depth > 0 ? "delegation" : "inbound",
                Depth = depth,
                ModelProvider = model?.Provider,
                ModelId = model?.ModelId
            };
            // Root-agent metadata needs both a positive depth and a known root id.
            if (depth > 0)
            {
                var rootAgentId = chain?.RootAgentId;
                if (rootAgentId is not null)
                {
                    entry.Metadata["delegation_root_agent_id"] = rootAgentId;
                    entry.Metadata["delegation_depth"] = depth.ToString(
                        System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            // One ledger per call, disposed when the method exits.
            await using var ledger = new SqlitePipelineLedger(folderPath);
            await ledger.AppendAsync(entry, ct);
        }
        catch (Exception ex)
        {
            if (logger is not null)
                LogLedgerWriteFailedStatic(logger, ex, agentId);
        }
    }

    /// <summary>
    /// Writes the child's view of a hand-off into the child's folder, using the child's id and the
    /// depth of the advanced chain. The content hash is recomputed from the matched file under the
    /// parent's folder.
    /// </summary>
    private static async Task WriteDelegationChildLedgerEntryAsync(
        WorkingAgentEntry parent,
        DalraDex.Mcp.WorkingAgent.Delegation.DelegationEdge edge,
        DalraDex.Mcp.WorkingAgent.Delegation.DelegationChain advanced,
        WorkingAgentEntry child,
        ModelIdentity? model,
        string stage,
        Microsoft.Extensions.Logging.ILogger? logger,
        CancellationToken ct)
    {
        try
        {
            string? contentHash = null;
            if (edge.Match.MatchedPath is not null)
            {
                // The matched path uses '/', which is converted to the platform separator;
                // "docs/a.md" becomes "docs\a.md" on Windows. If hashing throws, control goes to
                // the catch and no entry is written at all.
                contentHash = await TriggerDeduplicator.ComputeFileHashAsync(
                    Path.Combine(parent.FolderPath, edge.Match.MatchedPath.Replace('/', Path.DirectorySeparatorChar)),
                    ct);
            }
            var entry = new LedgerEntry
            {
                Timestamp = DateTimeOffset.UtcNow,
                AgentId = child.Id,
                TriggerType = "delegation",
                Path = edge.Match.MatchedPath,
                RuleId = edge.Match.Rule.Id,
                Action = edge.Match.Rule.Action,
                ContentHash = contentHash,
                GuardDecision = "Allow",
                OriginKind = "delegation",
                Depth = advanced.Depth,
                ModelProvider = model?.Provider,
                ModelId = model?.ModelId
            };
            if (advanced.RootAgentId is not null)
                entry.Metadata["delegation_root_agent_id"] = advanced.RootAgentId;
            // Unlike the other writers, this one records delegation_depth even when the root id is
            // null.
            entry.Metadata["delegation_depth"] = advanced.Depth.ToString(
                System.Globalization.CultureInfo.InvariantCulture);
            entry.Metadata["parent_agent_id"] = parent.Id;
            entry.Metadata["parent_rule_id"] = edge.Match.Rule.Id;
            entry.Metadata["delegation_stage"] = stage;
            entry.Metadata["delegation_direction"] = "incoming";
            // The child execution id and hand-off id both come from advanced.Delegated, and each
            // is added only when present.
            var childExecution = advanced.Delegated?.ChildExecution;
            if (childExecution is not null)
                entry.Metadata["child_execution_id"] = childExecution.Id;
            var delegation = advanced.Delegated;
            if (delegation is not null)
                entry.Metadata["hand_off_id"] = delegation.HandOffId;
            await using var ledger = new SqlitePipelineLedger(child.FolderPath);
            await ledger.AppendAsync(entry, ct);
        }
        catch (Exception ex)
        {
            if (logger is not null)
                LogChildDelegationLedgerFailed(logger, ex, parent.Id, child.Id);
        }
    }

    /// <summary>
    /// Writes the parent's "outgoing" view of a delegation into the parent's folder. Depth and
    /// content hash are left unset, and the optional ids and reason are added only when supplied. A
    /// blank reason is omitted.
    /// </summary>
    private static async Task WriteDelegationParentLedgerEntryAsync(
        WorkingAgentEntry parent,
        DalraDex.Mcp.WorkingAgent.Delegation.DelegationEdge edge,
        string stage,
        string? childAgentId,
        string? childExecutionId,
        string? handOffId,
        string? reason,
        ModelIdentity? model,
        Microsoft.Extensions.Logging.ILogger? logger,
        CancellationToken ct)
    {
        try
        {
            var entry = new LedgerEntry
            {
                Timestamp = DateTimeOffset.UtcNow,
                AgentId = parent.Id,
                TriggerType = "delegation",
                Path = edge.Match.MatchedPath,
                RuleId = edge.Match.Rule.Id,
                Action = edge.Match.Rule.Action,
                GuardDecision = "Allow",
                OriginKind = "delegation",
                ModelProvider = model?.Provider,
                ModelId = model?.ModelId
            };
            entry.Metadata["delegation_direction"] = "outgoing";
            entry.Metadata["delegation_stage"] = stage;
            // The target folder is always recorded, and the same value identifies the target in
            // the failure log.
            entry.Metadata["target_folder"] = edge.ResolvedTargetFolder;
            if (childAgentId is not null) entry.Metadata["child_agent_id"] = childAgentId;
            if (childExecutionId is not null) entry.Metadata["child_execution_id"] = childExecutionId;
            if (handOffId is not null) entry.Metadata["hand_off_id"] = handOffId;
            if (!string.IsNullOrWhiteSpace(reason))
                entry.Metadata["reason"] = reason;
            await using var ledger = new SqlitePipelineLedger(parent.FolderPath);
            await ledger.AppendAsync(entry, ct);
        }
        catch (Exception ex)
        {
            if (logger is not null)
                LogParentDelegationLedgerFailed(logger, ex, parent.Id, edge.ResolvedTargetFolder);
        }
    }

    /// <summary>
    /// Lowercase stage names. The two delegation writers store whatever stage string they receive,
    /// unchanged, under delegation_stage.
    /// </summary>
    internal static class DelegationStage
    {
        public const string Accepted = "accepted";
        public const string Dispatched = "dispatched";
        public const string Completed = "completed";
        public const string Unfulfilled = "unfulfilled";
        public const string Failed = "failed";
        public const string Skipped = "skipped";
    }

    /// <summary>
    /// Values are numbered explicitly; None is 0, so a default-initialized value reads as None.
    /// </summary>
    internal enum OutputBlock
    {
        None = 0,
        TrustForbidsWriting = 1,
        WriteUnanswered = 2,
    }
}
