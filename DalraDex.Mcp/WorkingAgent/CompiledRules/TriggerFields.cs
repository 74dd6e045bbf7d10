namespace DalraDex.Mcp.WorkingAgent.CompiledRules;

/// <summary>
/// Which populated <see cref="CompiledTrigger"/> fields belong to a rule's own trigger kind.
///
/// Repaired and relocated rules can carry fields from an older shape: a payload that turns a
/// file-trigger rule into an inbound one keeps `event`/`pattern` unless something drops them.
/// That dead mass is not merely inert, so every populated field the rule's kind does not own is
/// dropped before the rule is admitted.
/// </summary>
public static class TriggerFields
{
    private sealed record Field(
        string Name,
        CompiledTriggerType Owner,
        string OwnerLabel,
        Func<CompiledTrigger, string?> Get);

    // The four populated nullable trigger fields, with the kind that owns each.
    private static readonly Field[] All =
    [
        new("event", CompiledTriggerType.File, "file", t => t.Event),
        new("pattern", CompiledTriggerType.File, "file", t => t.Pattern),
        new("expression", CompiledTriggerType.Cron, "cron", t => t.Expression),
        new("channel_hint", CompiledTriggerType.Inbound, "inbound", t => t.ChannelHint),
    ];

    /// <summary>
    /// The populated fields that do not belong to the rule's kind, each with the kind that owns
    /// it. Empty when the trigger's kind is not a defined one.
    /// </summary>
    public static IReadOnlyList<(string Name, string OwningKind)> Foreign(CompiledTrigger trigger)
    {
        ArgumentNullException.ThrowIfNull(trigger);
        // An undefined trigger type owns nothing here, so no field is reported and DropForeign
        // returns the trigger unchanged.
        if (!Enum.IsDefined(trigger.Type))
            return Array.Empty<(string, string)>();

        // Whitespace-only values count as unpopulated; they are neither reported nor cleared.
        return All
            .Where(f => f.Owner != trigger.Type && !string.IsNullOrWhiteSpace(f.Get(trigger)))
            .Select(f => (f.Name, f.OwnerLabel))
            .ToList();
    }

    /// <summary>
    /// <paramref name="trigger"/> with every foreign field dropped, plus the names dropped —
    /// empty when it was already clean, in which case the SAME object comes back so callers
    /// never allocate per clean rule.
    /// </summary>
    public static CompiledTrigger DropForeign(CompiledTrigger trigger, out IReadOnlyList<string> dropped)
    {
        var foreign = Foreign(trigger);
        dropped = foreign.Select(f => f.Name).ToList();
        if (foreign.Count == 0)
            return trigger;

        // The names tested below must match the names in All exactly, since the comparison is
        // ordinal.
        var set = dropped.ToHashSet(StringComparer.Ordinal);
        return trigger with
        {
            Event = set.Contains("event") ? null : trigger.Event,
            Pattern = set.Contains("pattern") ? null : trigger.Pattern,
            Expression = set.Contains("expression") ? null : trigger.Expression,
            ChannelHint = set.Contains("channel_hint") ? null : trigger.ChannelHint,
        };
    }

    /// <summary>
    /// <paramref name="rules"/> with each foreign trigger field dropped. <paramref name="onDropped"/>
    /// is told the rule id, the field name and the trigger kind of every field that was dropped.
    /// </summary>
    public static IReadOnlyList<CompiledRule> DropForeign(
        IReadOnlyList<CompiledRule> rules,
        Action<string, string, CompiledTriggerType>? onDropped = null)
    {
        ArgumentNullException.ThrowIfNull(rules);

        // A new list is always returned, even when no rule changed.
        var result = new List<CompiledRule>(rules.Count);
        foreach (var rule in rules)
        {
            if (rule.Trigger is null)
            {
                result.Add(rule);
                continue;
            }

            var trigger = DropForeign(rule.Trigger, out var dropped);
            foreach (var field in dropped)
                onDropped?.Invoke(rule.Id, field, rule.Trigger.Type);

            // A rule whose trigger came back as the same object is kept as the same rule instance.
            result.Add(ReferenceEquals(trigger, rule.Trigger) ? rule : rule with { Trigger = trigger });
        }
        return result;
    }
}
