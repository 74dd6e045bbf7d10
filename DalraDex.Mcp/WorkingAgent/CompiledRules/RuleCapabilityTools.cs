using DalraDex.Mcp.Plugins;

namespace DalraDex.Mcp.WorkingAgent.CompiledRules;

/// <summary>
/// Turns a rule's <see cref="CompiledRule.CapabilityRefs"/>
/// into the concrete tools the Working Agent must subset its registry to
/// before it acts.
/// <para>
/// Filer-native references (<c>stt</c>, <c>convert-audio</c>, <c>search</c>)
/// are intentionally NOT plugins: they have no manifest, no vault grant, no
/// install path — the compiler's Filer Capabilities list names only
/// plugin refs. So they resolve through a static
/// map onto Filer's own built-in tool IDs, which are what the dispatcher's
/// registry actually contains.
/// </para>
/// <para>
/// Plugin refs resolve through the provides-index: every tool of every active
/// plugin that advertises the capability. Declaring a capability in a manifest
/// IS the contract by which a plugin exposes it to the Working Agent (the
/// conversion hook reuses this path), so the whole plugin tool
/// set is what gets allowed — not just the one tool that serves this rule.
/// A capability no active plugin provides resolves to nothing, and the caller
/// then drops the rule's claim entirely: a rule that cannot act at all must
/// stand down, not be told it owns files it cannot touch.
/// </para>
/// <para>
/// Only the Working Agent consumes this. The trigger dispatcher's capability
/// allowlist is a floor — a trigger always runs under at least
/// <c>filer.read_metadata</c> + <c>filer.request_document</c> — so an
/// unresolved capability there falls back to that floor rather than failing
/// the run.
/// </para>
/// </summary>
internal static class RuleCapabilityTools
{
	/// <summary>
	/// Filer capability ref → Filer built-in tool IDs. Names match the
	/// dispatcher's registry exactly (see
	/// <c>WorkingAgentDispatcher.FilerMemory.cs</c>,
	/// <c>WorkingAgentDispatcher.FilerFiles.cs</c>,
	/// <c>WorkingAgentDispatcher.cs</c>) — a typo here fails closed, since an
	/// allowlist entry the registry doesn't hold simply matches nothing.
	/// </summary>
	internal static readonly IReadOnlyDictionary<string, string[]> BuiltIn =
		new Dictionary<string, string[]>(StringComparer.Ordinal)
		{
			["stt"] = ["transcribe"],
			["convert-audio"] = ["convert_audio"],
			["search"] = ["search_knowledge"],
			["photo-properties"] = ["GetFileMetadata"],
		};

	// Containers FFmpeg rides — audio and video both, since speech and audio
	// conversion are fed by recordings and dictations as often as podcasts.
	private static readonly string[] AudioVideo =
		["mp3", "m4a", "wav", "flac", "ogg", "opus", "aac", "wma", "webm", "mp4", "mov", "mkv", "avi", "m4v", "3gp"];

	// Camera raw + delivered formats — what geocode/location extraction reads.
	private static readonly string[] Photos =
		["jpg", "jpeg", "jpe", "heic", "heif", "avif", "png", "webp", "tif", "tiff", "dng", "cr2", "cr3", "nef", "arw", "orf", "rw2", "raf"];

	/// <summary>A built-in and the file domain its tool is authorized for.</summary>
	private static readonly Dictionary<string, string[]> BuiltInDomains =
		new(StringComparer.Ordinal)
		{
			["stt"] = AudioVideo,
			["convert-audio"] = AudioVideo,
			["photo-properties"] = Photos,
		};

	/// <summary>
	/// Whether a built-in capability plausibly concerns the rule's files.
	/// Decided from the pattern's leaf: a rule fits when any
	/// of its extensions falls inside the domain. Any wildcard or a leafless
	/// pattern fits.
	/// </summary>
	internal static bool FitsRule(string capability, CompiledRule rule)
	{
		// Capabilities with no listed domain, such as search and every plugin ref, fit every rule.
		if (!BuiltInDomains.TryGetValue(capability, out var kinds))
		{
			return true;
		}

		// Only file triggers carry a pattern to judge; every other kind fits.
		if (rule.Trigger.Type != CompiledTriggerType.File ||
			string.IsNullOrWhiteSpace(rule.Trigger.Pattern))
		{
			return true;
		}

		// Braces expand: `{mp3,wav}` names two extensions, and the dispatcher
		// grants on that pair — the authorization must agree.
		var leaves = TriggerRuleMatcher.ExpandBraces(rule.Trigger.Pattern)
			.Select(alt => alt[(alt.LastIndexOf('/') + 1)..])
			.Select(leaf =>
			{
				// A leaf with no dot yields "", which the next check treats as leafless. Example:
				// "audio/{mp3,wav}" gives leaves "mp3" and "wav".
				var dot = leaf.LastIndexOf('.');
				return dot < 0 ? "" : leaf[(dot + 1)..];
			})
			.ToList();
		// A single wildcard or extension-less alternative makes the whole rule fit, even when the
		// other alternatives are concrete.
		if (leaves.Any(ext => ext.Length == 0 || ext.Contains('*') || ext.Contains('?')))
		{
			return true;
		}

		// Extensions compare case-insensitively. Example: stt fits "*.MP3" but not "*.txt".
		return leaves.Any(ext => kinds.Contains(ext, StringComparer.OrdinalIgnoreCase));
	}

	/// <summary>
	/// Union of the tool IDs the given capability refs resolve to, in stable
	/// order. Plugin tool IDs are the namespaced form
	/// (<c>{plugin_id}.{tool_id}</c>) the dispatcher's registry uses.
	/// Unresolvable refs contribute nothing.
	/// </summary>
	internal static IReadOnlyList<string> Resolve(
		IEnumerable<string> capabilityRefs,
		PluginCapabilityIndex? index)
	{
		var tools = new List<string>();

		foreach (var raw in capabilityRefs)
		{
			if (string.IsNullOrWhiteSpace(raw))
			{
				continue;
			}

			// A ref may hit both the built-in map and the index. Tools from both are kept and then
			// deduplicated.
			if (BuiltIn.TryGetValue(raw, out var builtIns))
			{
				tools.AddRange(builtIns);
			}

			// Without an index only built-in refs resolve.
			if (index is null)
			{
				continue;
			}

			foreach (var match in index.FindByCapability(raw))
			{
				tools.AddRange(match.ToolIds);
			}
		}

		// Distinct keeps first occurrences, so the result follows the order of the refs.
		return tools.Distinct(StringComparer.Ordinal).ToArray();
	}

	/// <summary>
	/// Convenience for the dispatcher: where several rules match, the Working
	/// Agent gets the union of what all of them need — any one rule's tools
	/// being missing would fail that rule, and the dispatcher cannot know
	/// which rule the model was answering for.
	/// </summary>
	internal static IReadOnlyList<string> ForMatches(
		IEnumerable<TriggerRuleMatch> matches,
		PluginCapabilityIndex? index)
	{
		// SelectMany throws on a null CapabilityRefs. Tables that pass the validator never hold
		// one.
		return Resolve(matches.SelectMany(m => m.Rule.CapabilityRefs), index);
	}
}
