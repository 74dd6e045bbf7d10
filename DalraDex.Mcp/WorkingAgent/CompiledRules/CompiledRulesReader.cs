using System.Collections.Concurrent;
using System.Text.Json;
using DesktopHost.Files;
using Microsoft.Extensions.Logging;

namespace DalraDex.Mcp.WorkingAgent.CompiledRules;

/// <summary>
/// Reads a folder's compiled rules file from disk and caches the parsed form keyed
/// on <c>LastWriteTimeUtc</c>. The cache is per-folder, so an edit by the
/// Rule Compiler Agent invalidates only that folder's entry — it does not
/// flush the rest of the container.
/// </summary>
public sealed partial class CompiledRulesReader
{
	/// <summary>
	/// CompileAsync writes the table with these same options, so what it saves and what is read
	/// here agree on snake_case names. Comments and trailing commas are tolerated on read.
	/// </summary>
	internal static readonly JsonSerializerOptions JsonOptions = new()
	{
		PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
		PropertyNameCaseInsensitive = true,
		ReadCommentHandling = JsonCommentHandling.Skip,
		AllowTrailingCommas = true,
	};

	/// <summary>
	/// Keys are full paths compared case-insensitively, so "C:\Docs" and "c:\docs\..\docs" share
	/// one entry.
	/// </summary>
	private readonly ConcurrentDictionary<string, CacheEntry> _cache =
		new(StringComparer.OrdinalIgnoreCase);
	private readonly ILogger<CompiledRulesReader> _logger;
	private readonly RuleCompileStatusRegistry? _status;

	public CompiledRulesReader(
		ILogger<CompiledRulesReader>? logger = null,
		RuleCompileStatusRegistry? status = null)
	{
		// The logger may be null. Every Log* wrapper below checks _logger before calling the
		// generated method.
		_logger = logger!;
		_status = status;
	}

	/// <summary>
	/// Record that this folder has a table Automation could not read.
	/// This is distinct from every other missing-outcome case: those mean the
	/// folder is simply not compiled yet. <c>null</c> reports nothing, which is
	/// how standalone callers and tests construct the reader.
	/// </summary>
	private void ReportUnreadable(string folderPath, string reason)
	{
		// With no registry this does nothing. Standalone callers and tests still get null back
		// from TryLoad.
		_status?.Report(
			folderPath,
			new RuleCompileStatus(
				RuleCompileOutcome.TableUnreadable,
				SourceHash: string.Empty,
				At: DateTimeOffset.UtcNow,
				Reason: reason));
	}

	/// <summary>
	/// Loads <c>{folderPath}/.filer/compiled-rules.json</c> if present and
	/// up-to-date. Returns <c>null</c> when the file is absent — the trigger
	/// engine's exact-scan fallback is the correct behavior there. Malformed
	/// JSON, unreadable files, and structural validation failures (including
	/// a schema version this build does not understand) also return
	/// <c>null</c> and report TableUnreadable: Filer can see the table but
	/// cannot use it, and saying so beats letting it fail silently.
	/// </summary>
	public CompiledRulesDocument? TryLoad(string folderPath)
	{
		var filePath = GetCompiledRulesPath(folderPath);
		// A missing file also evicts the folder's entry. Otherwise a later file that happens to
		// carry the same timestamp would bring back the old document.
		if (!File.Exists(filePath))
		{
			_cache.TryRemove(NormalizeKey(folderPath), out _);
			return null;
		}

		var key = NormalizeKey(folderPath);
		var lastWrite = File.GetLastWriteTimeUtc(filePath);

		// The check is equality, not ordering, so any mtime change, even backward, forces a
		// re-read. A cached null from a failed validation is returned here without a new status
		// report until the file changes.
		if (_cache.TryGetValue(key, out var cached) && cached.LastWrite == lastWrite)
		{
			return cached.Document;
		}

		try
		{
			var json = AtomicFile.ReadAllTextShared(filePath);
			var doc = JsonSerializer.Deserialize<CompiledRulesDocument>(json, JsonOptions);
			// A file holding the JSON literal null deserializes to null. This outcome is not
			// cached, so every call re-reads the file and reports again.
			if (doc is null)
			{
				LogDeserializationNull(filePath);
				ReportUnreadable(folderPath, reason: "The saved rules file is empty.");
				return null;
			}

			// Validate also rejects foreign fields. Dropping them first keeps a table with only
			// stray fields loadable instead of failing the whole file.
			if (doc.Rules is { } rules)
			{
				// A trigger only uses its own kind's fields, so a
				// field that belongs to another kind is dropped and logged.
				doc = doc with
				{
					Rules = TriggerFields.DropForeign(
						rules,
						(id, field, _) =>
						{
							LogFieldDropped(filePath, id, field);
						}),
				};
			}

			var validationErrors = CompiledRulesValidator.Validate(doc);
			if (validationErrors.Count > 0)
			{
				// Treat a structurally broken file as absent so the engine
				// falls through to the exact-scan path rather than firing
				// rules from a half-valid document. The negative result is
				// cached against this mtime, replacing any prior entry.
				LogValidationErrors(filePath, validationErrors.Count);
				_cache[key] = new CacheEntry(Document: null, LastWrite: lastWrite);
				ReportUnreadable(
					folderPath,
					reason: "The saved rules file does not match what Filer expects.");
				return null;
			}

			_cache[key] = new CacheEntry(doc, lastWrite);
			LogLoaded(filePath, doc.Rules.Count);
			return doc;
		}
		catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
		{
			LogLoadError(filePath, ex);
			// Drop the stale cache entry — the file is here but unparseable,
			// so leaving an earlier valid document in cache would let the
			// engine silently keep firing rules from a document that no
			// longer reflects the on-disk state.
			_cache.TryRemove(key, out _);
			ReportUnreadable(
				folderPath,
				reason: ex is JsonException
					? "The saved rules file is not valid JSON."
					: "The saved rules file could not be opened.");
			return null;
		}
	}

	/// <summary>Test hook — drops any cached entry for <paramref name="folderPath"/>.</summary>
	public void Invalidate(string folderPath) => _cache.TryRemove(NormalizeKey(folderPath), out _);

	/// <summary>Test hook — number of folders currently present in the cache.</summary>
	public int CacheCount => _cache.Count;

	private static string GetCompiledRulesPath(string folderPath) =>
		Path.Combine(folderPath, ".filer", "compiled-rules.json");

	private static string NormalizeKey(string folderPath) =>
		Path.GetFullPath(folderPath);

	private sealed record CacheEntry(CompiledRulesDocument? Document, DateTime LastWrite);

	private void LogLoaded(string path, int ruleCount)
	{
		if (_logger is not null) LogCompiledRulesLoaded(_logger, path, ruleCount);
	}

	private void LogDeserializationNull(string path)
	{
		if (_logger is not null) LogCompiledRulesDeserializationNull(_logger, path);
	}

	private void LogValidationErrors(string path, int errorCount)
	{
		if (_logger is not null) LogCompiledRulesValidationErrors(_logger, path, errorCount);
	}

	private void LogFieldDropped(string path, string ruleId, string field)
	{
		if (_logger is not null) LogCompiledRulesFieldDropped(_logger, path, ruleId, field);
	}

	private void LogLoadError(string path, Exception ex)
	{
		if (_logger is not null) LogCompiledRulesLoadError(_logger, ex, path);
	}

	[LoggerMessage(Level = LogLevel.Debug, Message = "Loaded compiled-rules from {Path} ({RuleCount} rules)")]
	private static partial void LogCompiledRulesLoaded(ILogger logger, string path, int ruleCount);

	[LoggerMessage(Level = LogLevel.Warning, Message = "Deserialized null from compiled-rules file {Path}")]
	private static partial void LogCompiledRulesDeserializationNull(ILogger logger, string path);

	[LoggerMessage(Level = LogLevel.Warning, Message = "Compiled-rules file {Path} has {ErrorCount} validation error(s); treating as absent")]
	private static partial void LogCompiledRulesValidationErrors(ILogger logger, string path, int errorCount);

	[LoggerMessage(Level = LogLevel.Information, Message = "CompiledRules: {Path} rule={RuleId} carries '{Field}', which its trigger type does not use — ignored (HD-192)")]
	private static partial void LogCompiledRulesFieldDropped(ILogger logger, string path, string ruleId, string field);

	[LoggerMessage(Level = LogLevel.Warning, Message = "Failed to load compiled-rules from {Path}; treating as absent")]
	private static partial void LogCompiledRulesLoadError(ILogger logger, Exception ex, string path);
}
