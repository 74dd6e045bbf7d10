/*
 * Change detection works by comparing a SHA-256 of the exact AGENTS.md text with the hash stored
 * in the saved table, so a match returns the saved table without calling the model. Otherwise the
 * prompt is built from the instructions plus any known and installable plugin names, and the model
 * answers at temperature 0. The answer then passes through ParseRules, FilelessOutputRecovery and
 * SourceSpanMatcher, in that order. The result is validated and written only if it passes, so a
 * refused answer leaves the earlier file in place.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DalraDex.Mcp.Diagnostics;
using DalraDex.Mcp.Plugins;
using DalraDex.Mcp.Plugins.Runtime;
using DesktopHost.Files;
using FluxImprover.Services;
using Microsoft.Extensions.Logging;

namespace DalraDex.Mcp.WorkingAgent.CompiledRules;

/// <summary>
/// Turns a folder's <c>.filer/AGENTS.md</c> prose into <c>.filer/compiled-rules.json</c>: the
/// model reads the instructions and answers the rules as JSON, which is checked, given its
/// source lines, and saved atomically. An AGENTS.md whose hash the saved table already carries
/// is not compiled again.
/// </summary>
public sealed partial class RuleCompileService(
    ITextGenerationService llm,
    ILogger<RuleCompileService>? logger = null,
    PluginCapabilityIndex? capabilityIndex = null,
    IDefensivePathTracker? defensivePaths = null,
    IInstallablePluginCatalog? installablePlugins = null)
{
    /// <summary>
    /// ParseRules depends on the shape asked for here, a top-level object with a "rules" array.
    /// Changing that shape means changing ParseRules as well.
    /// </summary>
    internal const string SystemPrompt = """
        You compile a folder's plain-language instructions (its AGENTS.md) into trigger rules.
        Answer with one JSON object and nothing else: {"rules": [ ... ]}. Each rule has:
          "id": a short kebab-case name, unique in the folder;
          "trigger": {"type": "file"|"cron"|"inbound"|"chat", and for "file": "event" ("created"|"changed"|"deleted"|"any")
                      and "pattern" (a glob relative to the folder, e.g. "*.txt"); for "cron": "expression"
                      (five-field cron); for "inbound": "channel_hint" when one is named};
          "action": what to do, one sentence;
          "capability_refs": tools or plugins the action needs (may be empty);
          "output_template": the file the action writes, relative to the folder, with tokens {name} {ext}
                             {date} {time} {n} where they vary per file, or "" when it writes no file;
          optional "target_folder" (a folder the files are handed to; then "action" is "delegate"),
          "task", "when" (a condition read from each file), "alternative_group", "output_optional".
        Only write rules the instructions state. Instructions that ask for nothing give {"rules": []}.
        """;

    /// <summary>
    /// Compiles the folder's AGENTS.md. Returns the saved table, or <c>null</c> when the folder
    /// has no instructions (any earlier table is removed then).
    /// </summary>
    /// <exception cref="RuleCompileException">The model's answer is not a valid rule table.</exception>
    public async Task<CompiledRulesDocument?> CompileAsync(string folderPath, CancellationToken ct = default)
    {
        var agentsMd = await DotFilerManager.ReadAgentsMdAsync(folderPath, ct);
        var tablePath = Path.Combine(folderPath, DotFilerManager.DotFilerDir, DotFilerManager.CompiledRulesFile);
        // With no instructions, an old table is deleted so that rules cannot outlive the text they
        // were compiled from.
        if (!DotFilerManager.HasInstructions(agentsMd))
        {
            if (File.Exists(tablePath))
                File.Delete(tablePath);
            return null;
        }

        // The hash covers the UTF-8 bytes of the full text, so any edit, even to whitespace,
        // forces a recompile. Lower-case hex keeps the comparison with the saved SourceHash a
        // plain string equality.
        var sourceHash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(agentsMd!)));
        if (File.Exists(tablePath))
        {
            // Only malformed JSON counts as a cache miss here; an I/O error while reading the
            // table propagates to the caller.
            try
            {
                var saved = JsonSerializer.Deserialize<CompiledRulesDocument>(
                    AtomicFile.ReadAllTextShared(tablePath), CompiledRulesReader.JsonOptions);
                // A table that deserializes to null, or that carries another hash, falls through
                // to a fresh compile.
                if (saved is not null && saved.SourceHash == sourceHash)
                    return saved;
            }
            catch (JsonException)
            {
                // Compiled again below.
            }
        }

        var prompt = new StringBuilder();
        prompt.AppendLine("Folder instructions (AGENTS.md):");
        prompt.AppendLine(agentsMd);
        // Each plugin line is added only when its list is non-empty, so the model is never shown
        // an empty list.
        var capabilities = capabilityIndex?.KnownCapabilities ?? [];
        if (capabilities.Count > 0)
            prompt.AppendLine().AppendLine("Capabilities of the installed plugins: " + string.Join(", ", capabilities));
        if (installablePlugins is not null)
        {
            var installable = await installablePlugins.ListInstallableAsync(ct);
            if (installable.Count > 0)
                prompt.AppendLine("Plugins that can be installed: " + string.Join(", ", installable.Select(p => p.Name)));
        }

        // Temperature 0 asks the model for its least random answer, which keeps recompiles of the
        // same text close to each other.
        var answer = await llm.CompleteAsync(prompt.ToString(),
            new CompletionOptions { SystemPrompt = SystemPrompt, Temperature = 0 }, ct);
        var rules = ParseRules(answer);
        // The callback gets the rule id and the old and new output path for each correction, and
        // records and logs it.
        rules = FilelessOutputRecovery.Recover(rules, agentsMd!, (id, from, to) =>
        {
            defensivePaths?.Record("rule-compile", $"{id}: output {from} -> {to}");
            if (logger is not null)
                LogOutputRecovered(logger, id, from, to);
        });
        // Spans are filled on the recovered list, so they match the rules as they will be saved.
        rules = SourceSpanMatcher.Fill(rules, agentsMd!);

        var document = new CompiledRulesDocument(
            CompiledRulesDocument.CurrentSchemaVersion, sourceHash, DateTimeOffset.UtcNow, rules);
        // Validation runs before anything is written, so a rejected answer throws here and the
        // previous table file stays untouched.
        var errors = CompiledRulesValidator.Validate(document);
        if (errors.Count > 0)
            throw new RuleCompileException(errors);

        // Creating the directory does nothing when .filer already exists.
        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(tablePath)!);
        await AtomicFile.WriteAllTextAsync(tablePath,
            JsonSerializer.Serialize(document, CompiledRulesReader.JsonOptions), ct);
        if (logger is not null)
            LogCompiled(logger, folderPath, rules.Count);
        return document;
    }

    /// <summary>The rules of the model's answer; a fenced or surrounded JSON object is cut out first.</summary>
    internal static IReadOnlyList<CompiledRule> ParseRules(string answer)
    {
        // The answer is cut from the first '{' to the last '}'. For example, "```json {"rules":
        // []} ```" becomes {"rules": []}, which is why fences and surrounding prose are tolerated.
        var start = answer.IndexOf('{');
        var end = answer.LastIndexOf('}');
        // This catches both a missing '}' (end is -1) and a '}' that appears only before the first
        // '{'.
        if (start < 0 || end <= start)
            throw new RuleCompileException(["The model's answer held no JSON object."]);
        try
        {
            using var json = JsonDocument.Parse(answer[start..(end + 1)]);
            // This RuleCompileException is not a JsonException, so it passes the catch below
            // unchanged. A "rules" value that is null or an object fails the kind check as well.
            if (!json.RootElement.TryGetProperty("rules", out var rules) || rules.ValueKind != JsonValueKind.Array)
                throw new RuleCompileException(["The model's answer has no \"rules\" list."]);
            return rules.Deserialize<List<CompiledRule>>(CompiledRulesReader.JsonOptions) ?? [];
        }
        catch (JsonException ex)
        {
            // Type mismatches inside a rule also raise JsonException and are reported here with
            // the parser's message.
            throw new RuleCompileException(["The model's answer is not valid rule JSON: " + ex.Message]);
        }
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Compiled {Count} rule(s) for {Folder}")]
    private static partial void LogCompiled(ILogger logger, string folder, int count);

    [LoggerMessage(Level = LogLevel.Information, Message = "Rule {RuleId}: output {From} corrected to {To} from its source line")]
    private static partial void LogOutputRecovered(ILogger logger, string ruleId, string from, string to);
}
