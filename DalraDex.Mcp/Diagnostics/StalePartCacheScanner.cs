/*
 * Hosted service that makes a single advisory pass over the Hugging Face hub cache when the
 * configured chat provider is "local". It lists *.part files last written at least ten minutes ago
 * and logs each one with its size and age. It deletes nothing. Non-cancellation failures during
 * the scan become a warning log and the method still returns a completed task.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DalraDex.Mcp.Diagnostics;

public sealed partial class StalePartCacheScanner : BackgroundService
{
	/// <summary>
	/// Inclusive: a file last written exactly 10 minutes ago counts as stale, one written 9 minutes
	/// ago does not.
	/// </summary>
	internal static readonly TimeSpan StaleThreshold = TimeSpan.FromMinutes(10);

	private IOptions<Rag.Options.FilerRagOptions> ragOptions;
	private ILogger<StalePartCacheScanner> logger;

	public StalePartCacheScanner(IOptions<Rag.Options.FilerRagOptions> ragOptions, ILogger<StalePartCacheScanner> logger)
	{
		this.ragOptions = ragOptions;
		this.logger = logger;
	}

	protected override Task ExecuteAsync(CancellationToken stoppingToken)
	{
		string? provider = ragOptions.Value.Chat?.Provider;
		// A missing chat section or null provider also skips, logged as "unknown".
		if (!string.Equals(provider, "local", StringComparison.OrdinalIgnoreCase))
		{
			LogSkipRemoteProvider(logger, provider ?? "unknown");
			return Task.CompletedTask;
		}

		string? root = ResolveHuggingFaceHubRoot();
		if (root is null || !Directory.Exists(root))
		{
			LogSkipMissingCache(logger, root ?? "(unresolved)");
			return Task.CompletedTask;
		}

		try
		{
			// The current time is read once and passed in, so every file in the scan is aged
			// against the same instant.
			List<StalePartEntry> staleParts = ScanForStaleParts(root, DateTime.UtcNow);
			foreach (StalePartEntry entry in staleParts)
				LogStalePart(logger, entry.Path, entry.SizeBytes, entry.AgeMinutes);
			LogScanComplete(logger, root, staleParts.Count);
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			LogScanFailure(logger, root, ex);
		}

		return Task.CompletedTask;
	}

	/// <summary>
	/// USERPROFILE is read from the environment first, falling back to the platform user-profile
	/// folder.
	/// </summary>
	internal static string? ResolveHuggingFaceHubRoot() =>
		ResolveHuggingFaceHubRoot(
			Environment.GetEnvironmentVariable("HF_HUB_CACHE"),
			Environment.GetEnvironmentVariable("HF_HOME"),
			Environment.GetEnvironmentVariable("USERPROFILE") ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

	/// <summary>
	/// Precedence is HF_HUB_CACHE as given (no "hub" suffix), then HF_HOME plus "hub", then the
	/// profile's .cache/huggingface/hub. Whitespace-only values count as unset, and null is
	/// returned only when all three are unusable.
	/// </summary>
	internal static string? ResolveHuggingFaceHubRoot(string? hfHubCache, string? hfHome, string? userProfile)
	{
		if (!string.IsNullOrWhiteSpace(hfHubCache))
			return hfHubCache;
		if (!string.IsNullOrWhiteSpace(hfHome))
			return Path.Combine(hfHome, "hub");
		if (string.IsNullOrWhiteSpace(userProfile))
			return null;
		return Path.Combine(userProfile, ".cache", "huggingface", "hub");
	}

	internal static List<StalePartEntry> ScanForStaleParts(string root, DateTime utcNow)
	{
		var result = new List<StalePartEntry>();
		// Inaccessible directories are skipped silently, and reparse points are neither followed
		// nor listed.
		var options = new EnumerationOptions
		{
			RecurseSubdirectories = true,
			IgnoreInaccessible = true,
			MatchType = MatchType.Simple,
			AttributesToSkip = FileAttributes.ReparsePoint,
		};

		foreach (string path in Directory.EnumerateFiles(root, "*.part", options))
		{
			FileInfo info;
			try
			{
				info = new FileInfo(path);
				// A file can disappear between enumeration and inspection. Such files, and ones
				// that throw I/O or access errors, are skipped.
				if (!info.Exists) continue;
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				continue;
			}

			// A future timestamp gives a negative age and is never reported. AgeMinutes truncates,
			// so 25.7 minutes becomes 25.
			TimeSpan age = utcNow - info.LastWriteTimeUtc;
			if (age >= StaleThreshold)
				result.Add(new StalePartEntry(path, info.Length, (long)age.TotalMinutes));
		}

		return result;
	}

	internal readonly record struct StalePartEntry(string Path, long SizeBytes, long AgeMinutes);

	[LoggerMessage(Level = LogLevel.Debug, Message = "StalePartCacheScanner skipped: chat provider is {Provider}, not local.")]
	private static partial void LogSkipRemoteProvider(ILogger logger, string provider);

	[LoggerMessage(Level = LogLevel.Debug, Message = "StalePartCacheScanner skipped: HuggingFace cache not found at {Path}.")]
	private static partial void LogSkipMissingCache(ILogger logger, string path);

	[LoggerMessage(Level = LogLevel.Information, Message = "Stale HuggingFace cache partial: {Path} ({SizeBytes} bytes, {AgeMinutes} minutes old). If this file no longer matches your active model variant, delete it to reclaim disk.")]
	private static partial void LogStalePart(ILogger logger, string path, long sizeBytes, long ageMinutes);

	[LoggerMessage(Level = LogLevel.Information, Message = "StalePartCacheScanner complete: root={Root}, stale_parts={Count}.")]
	private static partial void LogScanComplete(ILogger logger, string root, int count);

	[LoggerMessage(Level = LogLevel.Warning, Message = "StalePartCacheScanner failed at {Root}")]
	private static partial void LogScanFailure(ILogger logger, string root, Exception ex);
}
