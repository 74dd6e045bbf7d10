/*
 * Holds static helpers and the record types that the rest of AgentTriggerService uses to carry
 * rule matches, dispatch plans, turn results and write statistics. The helpers narrow a rule match
 * to one batch's paths, check outbox category membership ignoring case, and flatten inbound text
 * into a bounded single-line header.
 */
using System.Text.Json;
using Microsoft.Extensions.Options;
using DalraDex.Mcp.WorkingAgent.SelfHealing;
using DalraDex.Mcp.WorkingAgent.CompiledRules;
using DalraDex.Wire;
using DalraDex.Mcp.Sessions;
using DalraDex.Mcp.WorkingAgent.Pipeline;
using DalraDex.Mcp.WorkingAgent.Delegation;

namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// Fires WorkingAgent triggers when external events arrive.
/// </summary>
public sealed partial class AgentTriggerService : ITriggerEnvelopeHandler, IAgentEventPublisher
{
    /// <summary>把"规则全表"的整条命中收窄为只落本批的这条，并剔除 Each 放大展开之外的路径。</summary>
    internal static TriggerRuleMatch NarrowToPaths(TriggerRuleMatch match, List<string> paths)
    {
        // Paths must hold at least one entry, since the first becomes MatchedPath; the list
        // itself, not a copy, becomes AllMatchedPaths.
        var narrowed = match with
        {
            MatchedPath = paths[0],
            AllMatchedPaths = paths,
        };
        // Working from the narrowed copy, this keeps only per-file entries whose MatchedPath
        // appears in paths, ignoring case, and drops entries without a path; a null EachFile stays
        // null. For example, entries for a.cs, b.cs and a null path, narrowed to ["A.CS"], leave
        // only a.cs.
        return narrowed with
        {
            EachFile = narrowed switch
            {
                { EachFile: var each and not null } =>
                    each.Where(e => e.MatchedPath is { } p && paths.Contains(p, StringComparer.OrdinalIgnoreCase)).ToList(),
                _ => null,
            },
        };
    }

    /// <summary>出队的 OutboxKind 是否登在 batchOutboxes 名单上。</summary>
    internal static bool ContainsCategory(IEnumerable<string>? list, string category) =>
        list is not null && list.Any(s => string.Equals(s, category, StringComparison.OrdinalIgnoreCase));

    /// <summary>冗余规整：把 <paramref name="value"/> 规整成 RunContext 的入站记录头部。</summary>
    internal static string? ContextInbound(string? value)
    {
        // Null, empty or whitespace-only input yields null rather than an empty header.
        if (string.IsNullOrWhiteSpace(value))
            return null;
        // Each run of carriage returns, line feeds and tabs becomes one space: "a\r\n\tb" splits
        // into "a" and "b" and rejoins as "a b". Ordinary spaces are left as they are.
        var normalized = string.Join(' ',
            value.Split(new[] { '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries)).Trim();
        // Longer text is cut to InboundHeaderMaxLength characters and an ellipsis is appended, so
        // the result can exceed the limit by one character.
        return normalized.Length <= InboundHeaderMaxLength
            ? normalized
            : normalized[..InboundHeaderMaxLength] + "…";
    }

    /// <summary>批处理的 (Idle, Ceiling, Poll) 钟。</summary>
    internal sealed record RunClocks(TimeSpan Idle, TimeSpan Ceiling, TimeSpan Poll);

    private sealed record HopPlan(
        IReadOnlyList<string> Items,
        Func<DelegationChain, Task>? Dispatch = null,
        string? FailedReason = null);

    private sealed record TurnOutcome(
        string Text,
        bool HadLlmError,
        IReadOnlyList<string> ToolsCalled,
        long? TotalTokens,
        IReadOnlyList<FsWriteEffect> WriteEffects,
        IReadOnlyList<string> SucceededTools,
        string? ErrorMessage,
        bool ExternalUnanswered = false,
        bool WriteUnanswered = false,
        IReadOnlyList<ToolCallRecord>? ToolCalls = null);

    private readonly record struct RuleResolution(
        string? Context,
        IReadOnlyList<TriggerRuleMatch> Matches,
        int CompiledRuleCount);

    /// <summary>两趟 dispatch 之间的规划结果。</summary>
    internal sealed class DispatchPlan
    {
        /// <summary>Load 是否丢起了至少一份可跑的执行。</summary>
        public bool HasRunnable { get; set; }

        /// <summary>rule 条规则集指纹（RuleId → 6hex）。</summary>
        public Dictionary<string, string> RuleHashes { get; } = new();

        /// <summary>rule | file 文件指纹（(RuleId, FilePath)→6hex）。</summary>
        public Dictionary<(string RuleId, string FilePath), string> FileHashes { get; } = new();
    }

    /// <summary>一次 Run 的写事实统计按3类的产物（纯值、没 DB）。</summary>
    internal sealed record RunWriteScope(
        IReadOnlyList<string> Foreign,
        IReadOnlyList<string> Only,
        IReadOnlyList<string>? Items = null,
        IReadOnlyList<RunHandOffTarget>? HandOffs = null);
}
