namespace DalraDex.Mcp.WorkingAgent.CompiledRules;

/// <summary>
/// Structural sanity checks for a deserialized <see cref="CompiledRulesDocument"/>.
/// Compiler drift or a partial write could otherwise leave the file in a state
/// the engine can't act on, and we'd rather fail closed than silently fire
/// against half-formed data. In practice this means: schema mismatch,
/// duplicate rule IDs, or a trigger missing the field that defines its kind.
/// </summary>
public static class CompiledRulesValidator
{
	/// <summary>Returns validation errors; empty list means the document is valid.</summary>
	public static IReadOnlyList<string> Validate(CompiledRulesDocument doc)
	{
		ArgumentNullException.ThrowIfNull(doc);

		var errors = new List<string>();

		// Only version 1 is accepted. A table from a newer writer is refused rather than read with
		// fields this build would ignore.
		if (doc.SchemaVersion != 1)
		{
			errors.Add($"schema_version must be 1, got {doc.SchemaVersion}");
		}

		if (string.IsNullOrWhiteSpace(doc.SourceHash))
		{
			errors.Add("source_hash is required");
		}

		// Without a list there is nothing per-rule to check. Errors already collected above are
		// still returned.
		if (doc.Rules is null)
		{
			errors.Add("rules is required");
			return errors;
		}

		// Ids compare ordinally, so "Rename" and "rename" are distinct. A blank id never enters
		// the set, so two blank ids give two "required" errors, not a duplicate.
		var seenIds = new HashSet<string>(StringComparer.Ordinal);

		for (var i = 0; i < doc.Rules.Count; i++)
		{
			var rule = doc.Rules[i];
			var prefix = $"rules[{i}]";
			ValidateRule(rule, prefix, errors, seenIds);
		}

		return errors;
	}

	private static void ValidateRule(
		CompiledRule rule,
		string prefix,
		List<string> errors,
		HashSet<string> seenIds)
	{
		if (string.IsNullOrWhiteSpace(rule.Id))
		{
			errors.Add($"{prefix}.id is required");
		}
		else if (!seenIds.Add(rule.Id))
		{
			errors.Add($"{prefix}.id '{rule.Id}' duplicates an earlier rule");
		}

		if (string.IsNullOrWhiteSpace(rule.Action))
		{
			errors.Add($"{prefix}.action is required");
		}

		// Absent = the dispatcher's action is the whole automation
		// (today's behavior, and what every legacy table means). Present but
		// blank is a shape no writer should produce — fail closed rather than
		// silently treating it as absent.
		if (rule.AlternativeGroup is not null && string.IsNullOrWhiteSpace(rule.AlternativeGroup))
		{
			errors.Add($"{prefix}.alternative_group must be non-empty when present");
		}

		// Null and empty differ here. [] is a rule needing no tools; a missing list is an error.
		if (rule.CapabilityRefs is null)
		{
			errors.Add($"{prefix}.capability_refs is required (may be empty)");
		}
		else
		{
			for (var i = 0; i < rule.CapabilityRefs.Count; i++)
			{
				var capability = rule.CapabilityRefs[i];
				if (string.IsNullOrWhiteSpace(capability))
				{
					errors.Add($"{prefix}.capability_refs[{i}] must be non-empty");
				}
			}
		}

		// Without a trigger its kind-specific and foreign-field checks cannot run.
		if (rule.Trigger is null)
		{
			errors.Add($"{prefix}.trigger is required");
			return;
		}

		ValidateTrigger(rule.Trigger, $"{prefix}.trigger", errors);
	}

	private static void ValidateTrigger(CompiledTrigger trigger, string prefix, List<string> errors)
	{
		switch (trigger.Type)
		{
			case CompiledTriggerType.Inbound:
			case CompiledTriggerType.Chat:
				// Legacy path: no kind-specific fields; message content drives
				// matching.
				break;
			case CompiledTriggerType.File:
				if (string.IsNullOrWhiteSpace(trigger.Event))
				{
					errors.Add($"{prefix}.event is required for file triggers");
				}

				if (string.IsNullOrWhiteSpace(trigger.Pattern))
				{
					errors.Add($"{prefix}.pattern is required for file triggers");
				}
				else if (TriggerRuleMatcher.UnsupportedPatternSyntax(trigger.Pattern) is { } unsupportedSyntax)
				{
					// The trigger dispatcher can't evaluate
					// these shapes. Treat this rule's table as invalid
					// so Filer can't mark it active from a pattern that
					// will never match.
					errors.Add($"{prefix}.pattern '{trigger.Pattern}' {unsupportedSyntax}");
				}
				break;
			case CompiledTriggerType.Cron:
				if (string.IsNullOrWhiteSpace(trigger.Expression))
				{
					errors.Add($"{prefix}.expression is required for cron triggers");
				}
				break;
			default:
				errors.Add($"{prefix}.type '{trigger.Type}' is not a recognized trigger kind");
				// An unknown kind owns no fields, so the foreign-field pass below is skipped for
				// it.
				return;
		}

		// Every recognized kind is also guarded against fields that
		// belong to another kind.
		foreach (var (field, ownerKind) in TriggerFields.Foreign(trigger))
		{
			errors.Add($"{prefix}.{field} is only valid for {ownerKind} triggers");
		}
	}
}
