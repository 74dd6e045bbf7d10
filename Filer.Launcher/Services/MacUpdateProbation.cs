using System.IO;
using System.Text;
using System.Text.Json;
using DesktopHost.Files;

namespace Filer.Launcher.Services;

/// <summary>
/// Records a pending macOS update trial, and the version of the last trial that failed,
/// as small JSON files in the run directory.
/// </summary>
public sealed class MacUpdateProbation(string runDirectory)
{
	/// <summary>One pending trial and the version it runs below.</summary>
	/// <param name="From">The release that probation rolls back to.</param>
	/// <param name="To">The release under trial.</param>
	/// <param name="Since">When probation was armed.</param>
	public sealed record Trial(string From, string To, DateTimeOffset Since);

	private string TrialFile => Path.Combine(runDirectory, "mac-update-probation.json");
	private string FailedFile => Path.Combine(runDirectory, "mac-update-failed.json");

	public void Begin(string from, string to)
	{
		Directory.CreateDirectory(runDirectory);
		// since is written in UTC in the round-trip "o" format, so Current can parse it back with
		// RoundtripKind.
		AtomicFile.WriteAllText(TrialFile, Serialize(("from", from), ("to", to), ("since", DateTimeOffset.UtcNow.ToString("o"))));
	}

	public Trial? Current()
	{
		using var document = Read(TrialFile);
		if (document is null) return null;
		var root = document.RootElement;
		var from = Text(root, "from");
		var to = Text(root, "to");
		// A record that lacks from or to, or whose since does not parse, reads as no trial instead
		// of throwing.
		return from is not null && to is not null
			&& DateTimeOffset.TryParse(Text(root, "since"), null, System.Globalization.DateTimeStyles.RoundtripKind, out var since)
			? new Trial(from, to, since)
			: null;
	}

	/// <summary>
	/// The failed-version record is left in place.
	/// </summary>
	public void End() => Delete(TrialFile);

	public void MarkFailed(string version)
	{
		Directory.CreateDirectory(runDirectory);
		// This overwrites any earlier record, so only the latest failed version is kept.
		AtomicFile.WriteAllText(FailedFile, Serialize(("version", version)));
	}

	/// <summary>The version the last failed trial ran.</summary>
	public string? FailedVersion()
	{
		using var document = Read(FailedFile);
		return document is null ? null : Text(document.RootElement, "version");
	}

	private static string Serialize(params (string Name, string Value)[] entries)
	{
		using var stream = new MemoryStream();
		// The writer is disposed before ToArray so that its buffered output is flushed into the
		// stream.
		using (var writer = new Utf8JsonWriter(stream))
		{
			writer.WriteStartObject();
			foreach (var (name, value) in entries) writer.WriteString(name, value);
			writer.WriteEndObject();
		}
		return Encoding.UTF8.GetString(stream.ToArray());
	}
	/// <summary>
	/// A root that is not an object, or a value that is not a string, counts as absent, so
	/// {"version": 3} gives null.
	/// </summary>
	private static string? Text(JsonElement root, string name)
		=> root.ValueKind is JsonValueKind.Object && root.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.String
			? value.GetString() : null;

	// A file that will not open or parse is no record at all.
	private static JsonDocument? Read(string path)
	{
		// Only I/O, parse and access errors become null; any other exception still propagates.
		try { return File.Exists(path) ? JsonDocument.Parse(File.ReadAllText(path)) : null; }
		catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException) { return null; }
	}

	// An I/O failure while removing the file is ignored.
	private static void Delete(string path)
	{
		try { File.Delete(path); }
		catch (IOException) { }
	}
}
