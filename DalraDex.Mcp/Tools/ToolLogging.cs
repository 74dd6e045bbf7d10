using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace DalraDex.Mcp.Tools;

/// <summary>The keys a tool failure carries in <see cref="Exception.Data"/>.</summary>
public static class ExceptionDataKeys
{
    /// <summary>The fixed code a caller tells the failure apart by, without parsing host wording.</summary>
    public const string McpErrorCode = "mcp_error_code";
}

/// <summary>
/// How a tool failure is answered: a failure that carries a fixed code gets the shared envelope with
/// that code, any other failure a fixed message naming the step, with only its type in the log.
/// </summary>
public static partial class ToolLogging
{
    /// <summary>
    /// Web defaults write camelCase names and read names case-insensitively. Every answer from
    /// CaughtToolResult is shaped with these options.
    /// </summary>
    public static readonly JsonSerializerOptions ToolJsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>The fixed code stored under <paramref name="key"/> on the exception or one it wraps.</summary>
    public static string? FixedCodeFor(Exception ex, string key)
    {
        // Walks the InnerException chain from the outermost exception inward, so a code on the
        // outer failure wins over one on a failure it wraps.
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            // A value under the key that is empty or not a string is skipped, and the walk goes on
            // to the inner exception.
            if (e.Data[key] is string { Length: > 0 } code) return code;
        }
        return null;
    }

    /// <summary>The envelope every fixed-code refusal is answered with.</summary>
    public static object ErrorEnvelope(string code) => new { error = new { code } };

    /// <summary>Answers a failure without a fixed code; the path and the message stay out of the answer.</summary>
    public static IResult CaughtToolResult(string step, IServiceProvider services, Exception ex)
    {
        // Logging is optional. With no ILoggerFactory registered the failure is still answered,
        // only not logged.
        var logger = services.GetService<ILoggerFactory>()?.CreateLogger(typeof(ToolLogging));
        // Only the exception type name is logged, never ex.Message, so whatever the message holds
        // stays out of the log too.
        if (logger is not null) LogToolFailed(logger, step, ex.GetType().Name);
        // A missing file or folder answers 404, a refused access answers 403, and anything else
        // answers 500 with "internal_error".
        var (status, code) = ex switch
        {
            FileNotFoundException or DirectoryNotFoundException => (StatusCodes.Status404NotFound, "item_not_found"),
            UnauthorizedAccessException => (StatusCodes.Status403Forbidden, "item_access_denied"),
            _ => (StatusCodes.Status500InternalServerError, "internal_error"),
        };
        // The message is built from the step alone. A step "read_file" answers "read_file failed."
        // whatever the exception said.
        return Results.Json(new { error = new { code, message = $"{step} failed." } }, ToolJsonOptions, statusCode: status);
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "{Step} failed ({ExceptionType})")]
    private static partial void LogToolFailed(ILogger logger, string step, string exceptionType);
}
