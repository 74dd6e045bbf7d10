using System.Globalization;
using System.Text;
using DalraDex.Mcp.WorkingAgent.CompiledRules;
using DalraDex.Mcp.WorkingAgent.Pipeline;

namespace DalraDex.Mcp.WorkingAgent.Delegation;

/// <summary>
/// The hand-off card for one delegation action — what its run-settings <c>DelegationHandler</c>
/// reads and hands to the routing that puts the work into the target folder.
/// </summary>
/// <remarks>
/// <b>Delegation is a hand-off, not a shared power.</b> The target folder runs the handed-off
/// items on its own loop, under its own instructions and permissions.
/// </remarks>
public sealed class DelegatedTask
{
    /// <summary>
    /// Continuations on RunStarted run asynchronously, so awaiters never execute inline inside
    /// whichever caller invokes Started.
    /// </summary>
    private readonly TaskCompletionSource<AgentExecutionEntry> _runStarted =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public DelegatedTask(string parentAgentId, string parentFolder, string ruleId, string? task,
        IReadOnlyList<string> items)
    {
        ParentAgentId = parentAgentId;
        ParentFolder = parentFolder;
        RuleId = ruleId;
        // A blank or whitespace-only task becomes null, so PromptBlock prints its fallback
        // sentence instead of an empty line.
        Task = string.IsNullOrWhiteSpace(task) ? null : task.Trim();
        Items = items;
        // A fresh id for every instance; the "N" format is 32 hex digits with no hyphens.
        HandOffId = Guid.NewGuid().ToString("N");
    }

    /// <summary>Why this hand-off never took ownership and its child run never started, or
    /// <c>null</c> while no such reason was recorded.</summary>
    public string? NotStartedReason { get; private set; }

    /// <summary>Which agent, folder and rule handed this off.</summary>
    public string ParentAgentId { get; }
    public string ParentFolder { get; }
    public string RuleId { get; }

    /// <summary>The <c>task:</c> value from the <c>(@execution.delegate {filer target:.. task:..})</c>
    /// key that will shape it, or <c>null</c> when the rule didn't name one.</summary>
    public string? Task { get; }

    public IReadOnlyList<string> Items { get; }

    /// <summary>Id of this hand-off. <b>Lineage correlation only</b> — see
    /// <see cref="DelegationChain.Delegated"/>. It lets a run's own logs and whatever an agent wrote
    /// about the hand-off be tied back to this one.</summary>
    public string HandOffId { get; }

    /// <summary>The run this hand-off put into the target folder. Set by <see cref="Started"/>
    /// the first time it is called; stays <c>null</c> when nothing started.</summary>
    public AgentExecutionEntry? ChildExecution { get; private set; }

    /// <summary>Completes once with <see cref="ChildExecution"/> when the child folder's run is
    /// underway (see <see cref="Started"/>). Never completes when the hand-off didn't start —
    /// <see cref="ChildExecution"/> stays <c>null</c> then.</summary>
    public Task<AgentExecutionEntry> RunStarted => _runStarted.Task;

    internal void Started(AgentExecutionEntry execution)
    {
        // The first execution wins; a later call with a different entry leaves ChildExecution
        // unchanged.
        ChildExecution ??= execution;
        // TrySetResult is a no-op once completed, so RunStarted always yields the same entry as
        // ChildExecution.
        _runStarted.TrySetResult(ChildExecution);
    }

    /// <summary>Records WHY this hand-off never took ownership and its child run never started
    /// (see <see cref="NotStartedReason"/>). Keeps the first reason if called twice.</summary>
    internal void NotStarted(string reason) => NotStartedReason ??= reason;

    /// <summary>What the target folder's agent reads before surveying its items: the
    /// <c>task:</c> sentence from the key (or a fallback asking the agent to apply its own
    /// folder's instructions) and, when there are any, the handed-off items.</summary>
    public string PromptBlock()
    {
        var block = new StringBuilder();
        block.AppendLine("## Delegated task");
        block.AppendLine();
        block.AppendLine(CultureInfo.InvariantCulture,
            $"The folder {ParentFolder} handed you this under its rule \"{RuleId}\":");
        block.AppendLine();
        block.AppendLine(Task
            ?? "(No task sentence was written for this hand-off. Apply your own folder's "
                + "instructions to what arrived.)");

        // With no items, the whole section is omitted, including its leading blank line. Two items
        // give "Items (2):" followed by one "- item" line each.
        if (Items.Count > 0)
        {
            block.AppendLine();
            block.AppendLine(CultureInfo.InvariantCulture, $"Items ({Items.Count}):");
            foreach (var item in Items) block.AppendLine(CultureInfo.InvariantCulture, $"- {item}");
        }

        block.AppendLine();
        block.AppendLine(
            "Do this task in your own folder, under your own instructions and permissions.");
        return block.ToString();
    }
}
