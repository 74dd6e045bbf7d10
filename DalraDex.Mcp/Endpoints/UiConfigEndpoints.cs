using System.Text.Json;
using System.Text.Json.Nodes;
using DesktopHost.Files;
using DalraDex.Rag;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.Logging;

namespace DalraDex.Mcp.Endpoints;

/// <summary>
/// The DalraDex window's own preferences, as one JSON document the webview
/// owns the shape of — see <c>lib/uiConfigClient.ts</c>. No secret rides it:
/// that is the whole point of the document, and it is why it may live in a
/// plain file.
/// </summary>
public static partial class UiConfigEndpoints
{
	/// <summary>The file under the Filer home directory.</summary>
	public const string UiConfigFileName = "ui-config.json";
	public const string GlobalAgentsMdFileName = "AGENTS.md";

	/// <summary>
	/// Routes off the group MapFilerEndpoints hands over; not a group of its
	/// own, because nothing here is the launcher's business.
	/// </summary>
	public static RouteGroupBuilder MapUiConfigEndpoints(this RouteGroupBuilder group)
	{
		group.MapGet("/ui", HandleGetUiConfig);
		group.MapPut("/ui", HandlePutUiConfig);
		group.MapGet("/agents-md", HandleGetAgentsMd);
		group.MapPut("/agents-md", HandlePutAgentsMd);
		return group;
	}

	private static async Task<IResult> HandleGetUiConfig(
		ILoggerFactory loggerFactory,
		CancellationToken ct)
	{
		var path = FilerPaths.In(UiConfigFileName);
		string text;
		try
		{
			text = await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
		}
		catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
		{
			// Never configured; the client starts from its own defaults.
			return Results.Ok(new JsonObject());
		}

		try
		{
			// Valid JSON that is not an object, including a bare null, falls through to the same
			// empty-object reply as a parse failure.
			return JsonNode.Parse(text) is JsonObject obj
				? Results.Ok(obj)
				: Unparsed(loggerFactory, null);
		}
		catch (JsonException ex)
		{
			return Unparsed(loggerFactory, ex);
		}
	}

	private static IResult Unparsed(ILoggerFactory loggerFactory, JsonException? ex)
	{
		// Left in place, not overwritten: it may be ours to recover later.
		LogUiConfigUnparsed(loggerFactory.CreateLogger(typeof(UiConfigEndpoints)), ex);
		return Results.Ok(new JsonObject());
	}

	[LoggerMessage(
		Level = LogLevel.Warning,
		Message = "ui-config.json could not be parsed; the window starts from its defaults.")]
	private static partial void LogUiConfigUnparsed(ILogger logger, Exception? ex);

	private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

	private static async Task<IResult> HandlePutUiConfig(
		HttpRequest request,
		CancellationToken ct)
	{
		JsonObject? document;
		try
		{
			document = await request.ReadFromJsonAsync<JsonObject>(ct).ConfigureAwait(false);
		}
		catch (JsonException)
		{
			document = null;
		}
		// A literal null body gives null here, and a non-object body throws, so both get the same
		// 400.
		if (document is null)
			return Results.BadRequest(new
			{
				error = "The settings are not a JSON object.",
				code = "request_invalid",
			});

		// Checked before anything touches disk, so a rejected document never replaces the saved
		// file.
		if (CarriesSecret(document))
			return Results.BadRequest(new
			{
				error = "The settings still carry a key or headers; those are stored on "
					+ "their own, never in the settings file.",
				code = "ui_config_carries_secret",
			});

		// On a fresh machine the home directory may not exist yet. This is a no-op when it does.
		Directory.CreateDirectory(FilerPaths.Home);
		AtomicFile.WriteAllText(FilerPaths.In(UiConfigFileName), document.ToJsonString(Indented));
		return Results.Ok(new { ok = true });
	}

	/// <summary>
	/// A provider section the window still saves whole. Everything else in the
	/// document is configuration that may leave the machine freely; one of
	/// these names is a shelf a credential is handed in. The client keeps them
	/// out when it writes, through <c>pickLocalUiConfig</c>; this is the host
	/// checking a second time for anything that arrives.
	/// </summary>
	private static readonly string[] SecretBearingSections =
		{ "provider", "chatOverride", "embedding", "reranker" };

	internal static bool CarriesSecret(JsonObject document)
	{
		// Only these top-level sections and each direct element of "providers" are inspected, one
		// level deep. A key counts by presence alone, so "apiKey": null is still refused.
		if (SecretBearingSections.Any(name => CarriesSecret(document[name])))
			return true;

		if (document["providers"] is JsonArray providers)
			return providers.Any(CarriesSecret);
		return false;
	}

	/// <summary>
	/// A section that is absent, null, an array or a scalar carries nothing.
	/// </summary>
	internal static bool CarriesSecret(JsonNode? section) =>
		section is JsonObject obj && (obj.ContainsKey("apiKey") || obj.ContainsKey("headers"));

	// --- The single instructions file — a plugin hands over the whole text. ---

	private static async Task<IResult> HandleGetAgentsMd(CancellationToken ct)
	{
		try
		{
			var content = await File.ReadAllTextAsync(
				FilerPaths.In(GlobalAgentsMdFileName), ct).ConfigureAwait(false);
			return Results.Ok(new { content });
		}
		catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
		{
			return Results.Ok(new { content = "" });
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			return Results.Json(
				new
				{
					error = "Filer could not read the instructions for every folder.",
					code = "agents_md_unreadable",
				},
				statusCode: StatusCodes.Status500InternalServerError);
		}
	}

	private static async Task<IResult> HandlePutAgentsMd(
		HttpRequest request,
		CancellationToken ct)
	{
		AgentsMdBody? body;
		try
		{
			body = await request.ReadFromJsonAsync<AgentsMdBody>(ct).ConfigureAwait(false);
		}
		catch (JsonException)
		{
			body = null;
		}
		// A missing or null "content" is a bad request. An empty string passes and clears the file
		// below.
		if (body?.Content is null)
			return Results.BadRequest(new
			{
				error = "The instructions are missing.",
				code = "request_invalid",
			});

		var path = FilerPaths.In(GlobalAgentsMdFileName);
		if (string.IsNullOrWhiteSpace(body.Content))
		{
			// Blank or whitespace-only text removes the file instead of saving it. A later GET
			// then answers with empty content, the same as if the file had never been written.
			File.Delete(path);
		}
		else
		{
			Directory.CreateDirectory(FilerPaths.Home);
			AtomicFile.WriteAllText(path, body.Content);
		}
		return Results.Ok(new { ok = true });
	}

	private sealed record AgentsMdBody(string Content);
}
