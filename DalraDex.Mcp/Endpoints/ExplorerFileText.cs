using System.Collections.Frozen;
using DesktopHost.Files;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using DalraDex.Mcp.Tools;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using MemberNotNullWhenAttribute = System.Diagnostics.CodeAnalysis.MemberNotNullWhenAttribute;
using MemoryStream = System.IO.MemoryStream;
using NotNullWhenAttribute = System.Diagnostics.CodeAnalysis.NotNullWhenAttribute;

namespace DalraDex.Mcp.Endpoints;

/// <summary>
/// A file's own text, read for a desktop window to show, answered with a fixed code a caller tells
/// apart without parsing host wording.
/// </summary>
/// <remarks>
/// A success carries the document text; a refusal carries the fixed-code envelope the tools share,
/// and only the code and the thrown exception's type are logged.
/// </remarks>
public static partial class ExplorerFileText
{
	/// <summary>
	/// The code a caller tells from the rest: the file is larger than the window's text limit, and
	/// nothing was read.
	/// </summary>
	public const string ItemTooLarge = "item_too_large";

	/// <summary>
	/// The code a caller tells from the rest: the file is not a document and its bytes are not text
	/// the window can show.
	/// </summary>
	public const string ItemNotText = "item_not_text";

	/// <summary>
	/// The code a caller tells from the rest: the file's text could not be extracted, because the
	/// document is damaged, protected, or carries no readable text layer.
	/// </summary>
	public const string DocumentUnreadable = "document_unreadable";

	/// <summary>
	/// The largest file the window shows, in bytes; the ceiling is the boundary a caller relies on.
	/// </summary>
	public const long MaxTextBytes = 3L * 1024 * 1024;

	/// <summary>
	/// The extensions of documents whose text is extracted rather than read from the file's bytes.
	/// </summary>
	public static readonly FrozenSet<string> DocumentExtensions = new[]
	{
		".docx", ".xlsx", ".pptx", ".pdf", ".doc", ".xls", ".ppt", ".odt", ".ods", ".odp", ".hwp", ".rtf",
	}.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// The route is relative to the group, so it answers POST on the group's prefix plus "/text".
	/// </summary>
	public static void Map(RouteGroupBuilder files) =>
		files.MapPost("/text", HandleTextAsync);

	private static async Task<IResult> HandleTextAsync(
		FolderPathRequest request,
		IServiceProvider services,
		ILoggerFactory loggers,
		CancellationToken ct)
	{
		// On a refusal with a fixed code, only the code and the exception type are logged, and no
		// details string goes in the response.
		using var scope = services.CreateScope();
		try
		{
			var path = request.Path;
			// Both null and empty paths are refused here, but a whitespace path passes on to the
			// read.
			if (path is null or { Length: 0 })
			{
				return Results.BadRequest(new { error = "The request names no path.", code = "request_invalid" });
			}
			// Task.Run keeps the blocking read off the request thread. The token only cancels the
			// task before it starts; once the read is running, it is not stopped.
			var text = await Task.Run(() => TextWindow.Read(path), ct);
			return Results.Ok(new { path, text });
		}
		catch (Exception ex)
		{
			// Only an exception with a fixed code under the MCP error-code key gets the shared
			// envelope; any other exception falls through to the general handler below.
			if (ToolLogging.FixedCodeFor(ex, ExceptionDataKeys.McpErrorCode) is { } code)
			{
				LogReadRefused(loggers.CreateLogger(typeof(ExplorerFileText)), code, ex.GetType().Name);
				// 422 keeps a refused read apart from the 400 for a malformed request.
				return Results.Json(ToolLogging.ErrorEnvelope(code), ToolLogging.ToolJsonOptions,
					statusCode: StatusCodes.Status422UnprocessableEntity);
			}
			// The scope is still open here, since its disposal waits until the method returns.
			return ToolLogging.CaughtToolResult("Reading the text window", scope.ServiceProvider, ex);
		}
	}

	/// <summary>
	/// Logs one refused read by its fixed code and exception type only; the path and exception
	/// chain stay out of the log.
	/// </summary>
	[LoggerMessage(
		Level = LogLevel.Warning,
		Message = "A file's text for the window could not be read: {Code} ({ExceptionType})")]
	private static partial void LogReadRefused(ILogger logger, string code, string exceptionType);
}
