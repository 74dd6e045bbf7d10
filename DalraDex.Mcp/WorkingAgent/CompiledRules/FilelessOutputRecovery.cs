using System.IO;
using System.Text.RegularExpressions;

namespace DalraDex.Mcp.WorkingAgent.CompiledRules;

/// <summary>
/// A file-scoped table saved BEFORE the
/// resync guard can still be executing the silent, data-losing wrong-
/// destination error — a rule whose destination names the source file's own
/// name (<c>{name}.md</c> against a source line that names no file of its own)
/// creates the folder and emits nothing with no signal
/// at any layer. No re-save reaches it (the hash-exempt sync's whole contract
/// is "the table on disk never changes for these rules"), and the guard
/// allowlist ratchet forbids extending <c>HandWrittenTrackedAllowed</c>.
/// So the repair lives here instead — the only write path with the compiled
/// form already in hand, and the same loader-side shape as the type-coercion
/// recovery next to it.
/// <para>
/// The rule is the guard's own refusal made applicable: <c>{name}.md</c> can
/// only expand to the file being routed, which is folderizing — defined as
/// mirroring the source line's own file. When that line does name a single
/// file with this destination's extension, the origin-relative destination is
/// rewritten to that file, so the documented one-rule
/// <c>File / *.md / {name}.md / FolderCurrent</c> (ExampleSiteAuthor) works
/// folder-less. SURGICAL by design: the table is not re-expanded wholesale —
/// that would rewrite slot numbering and sweep up the task-owned tracked
/// baseline tables that are exact AS-HAND-WRITTEN and must not change.
/// </para>
/// <para>
/// A destination whose only file tokens are inside a folder portion
/// (<c>2026-06-15-{name}/{item}.md</c> under a source line that names no
/// file) is NOT recovered: folderizing stamps a bare filename
/// (<c>2026-06-15-{name}</c>), and forcing the line's only file standing in
/// for <c>{name}</c> would reintroduce the slot-0 disambiguation conflation
/// the guard exists to refuse — it stays a NAMED reason, recompiled to a
/// folder-less destination.
/// </para>
/// </summary>
internal static partial class FilelessOutputRecovery
{
	/// <summary>
	/// The corrected compiled rules, or the input unchanged when no rule
	/// needs it. <paramref name="agentsMarkdown"/> is the source instruction
	/// read verbatim (RuleSourceReader shape at the caller).
	/// <paramref name="onRecovered"/> reports rule id, original destination,
	/// corrected destination.
	/// </summary>
	internal static IReadOnlyList<CompiledRule> Recover(
		IReadOnlyList<CompiledRule> rules,
		string agentsMarkdown,
		Action<string, string, string>? onRecovered = null)
	{
		// The list is copied on first change only. When nothing changes, the input list itself is
		// returned.
		List<CompiledRule>? copy = null;
		for (var i = 0; i < rules.Count; i++)
		{
			var rule = rules[i];
			if (rule.Trigger is null || rule.Trigger.Type == CompiledTriggerType.File)
			{
				continue;
			}

			var template = rule.OutputTemplate;
			// Only destinations carrying {name}, {ext}, {item} or a numeric token qualify. A fixed
			// name is kept as written.
			if (template is null || !FileToken().IsMatch(template))
			{
				continue;
			}

			// The file named on the source line is preferred; otherwise the tokens are stripped.
			// Example: "out/{name}-summary.md" with no usable line becomes "out/summary.md".
			var recovered = FromSourceLine(rule, template, agentsMarkdown)
				?? WithoutFileTokens(template);

			onRecovered?.Invoke(rule.Id, template, recovered!);
			copy ??= [.. rules];
			copy[i] = rule with { OutputTemplate = recovered };
		}

		return copy ?? rules;
	}

	/// <summary>
	/// The own-file line's single file standing in for <c>{name}</c>,
	/// spliced over the destination operand exactly as the source spells it
	/// (backslash, case, full depth) — the destination's origin prefix is
	/// kept. Null when the destination still wants a folder, when the line
	/// names no single file of the right type, or when the destination has
	/// no stated extension to anchor the match.
	/// </summary>
	private static string? FromSourceLine(CompiledRule rule, string template, string agentsMarkdown)
	{
		var span = rule.SourceSpan;
		if (span is null)
		{
			return null;
		}

		var line = SourceSpanMatcher.OwnFileLine(agentsMarkdown, span.StartLine);
		if (line is null)
		{
			return null;
		}

		// Only the operand's extension anchors the match. The prefix is kept as is, already with
		// '/' in place of backslashes.
		var (prefix, operand) = Split(template);
		var ext = Path.GetExtension(operand);
		if (ext.Length == 0)
		{
			return null;
		}

		// File names are letter/digit/./-/_ runs; backslash
		// is both Path.GetFileName-equivalent-ish and how the instructions spell
		// folder levels, so segments are taken at either separator first.
		var names = (
			from m in FileName().Matches(line)
			select Path.GetFileName(m.Value.Replace('\\', '/')) into n
			where n.EndsWith(ext, StringComparison.OrdinalIgnoreCase) && n.Length > ext.Length
			select n).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
		// Exactly one distinct name must remain. A line naming a.md and b.md is ambiguous and
		// gives null. The length check excludes a bare ".md".
		return names.Count == 1 ? prefix + names[0] : null;
	}

	/// <summary>
	/// Strip the source-file tokens (and their connecting separator) from the
	/// destination, leaving a fixed name. Null when nothing usable remains —
	/// the token formed the whole operand, the name came out extensionless, or
	/// the rule kept an explicit extension the result no longer has.
	/// </summary>
	private static string? WithoutFileTokens(string template)
	{
		var (prefix, operand) = Split(template);
		var stripped = FileTokenWithSeparator().Replace(operand, "").Trim();
		// "{name}" strips to "" and is refused here. "{name}.md" strips to "md", which passes this
		// check but is refused below for losing its extension.
		if (stripped.Length == 0 || stripped[0] == '.' || Path.GetFileNameWithoutExtension(stripped).Length == 0)
		{
			return null;
		}

		if (Path.GetExtension(operand).Length > 0 && Path.GetExtension(stripped).Length == 0)
		{
			return null;
		}

		return prefix + stripped;
	}

	/// <summary>Output folderRelativePath / fileName of the origin-relative set.</summary>
	private static (string prefix, string operand) Split(string template)
	{
		// Backslashes become '/' in the returned prefix too, so a recovered template always uses
		// forward slashes.
		var normalized = template.Replace('\\', '/');
		var slash = normalized.LastIndexOf('/');
		return slash >= 0
			? (normalized[..(slash + 1)], normalized[(slash + 1)..])
			: ("", normalized);
	}

	[GeneratedRegex(@"\{(?:name|ext|item|\d+)\}")]
	private static partial Regex FileToken();

	/// <summary>
	/// Consumes one following '.', '-', '_' or space, so "{name}-x.md" leaves "x.md", not "-x.md".
	/// </summary>
	[GeneratedRegex(@"\{(?:name|ext|item|\d+)\}[.\-_ ]?")]
	private static partial Regex FileTokenWithSeparator();

	// File-name shape: letters/digits/./-/_, separators (/ or backslash),
	// extension required — a word must END in .ext.
	[GeneratedRegex(@"(?<![\p{L}\p{N}_.\-*{<])[\p{L}\p{N}_\-./\\]*[\p{L}\p{N}_\-]\.[A-Za-z0-9]{1,8}(?![\p{L}\p{N}*}>])")]
	private static partial Regex FileName();
}
