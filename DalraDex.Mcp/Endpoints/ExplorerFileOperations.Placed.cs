using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace DalraDex.Mcp.Endpoints;

public static partial class ExplorerFileOperations
{
	/// <summary>
	/// The code of a failure the caller cannot name; its message is fixed and names no path.
	/// </summary>
	private const string OperationFailed = "operation_failed";

	/// <summary>
	/// Runs one operation on the path and answers the path the item was placed at, or the refusal
	/// the operation met as its fixed code, status, and message.
	/// </summary>
	private static IResult Placed(string? path, ILogger log, Func<string, string?> operation)
	{
		if (string.IsNullOrWhiteSpace(path)) { return Invalid(); }
		try
		{
			return Results.Ok(new { path = operation(path) });
		}
		catch (Exception ex)
		{
			// An exception Refusal cannot name becomes a 500 with a fixed message, so host wording
			// and paths never reach the response.
			var (status, code, message) = Refusal(ex) ?? (500, OperationFailed, "The item could not be changed.");
			// Only the exception's type name is logged, never its message, which can carry paths.
			LogRefused(log, code, ex.GetType().Name);
			return Results.Json(new { error = message, code }, statusCode: status);
		}
	}
}
