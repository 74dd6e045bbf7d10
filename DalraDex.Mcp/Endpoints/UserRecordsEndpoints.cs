using System.Text.Json;
using DalraDex.Mcp.Hosting;
using DalraDex.Mcp.Records;
using DalraDex.Mcp.Telemetry;
using DalraDex.Rag;
using DesktopHost.Files;

namespace DalraDex.Mcp.Endpoints;

/// <summary>
/// The two sends from the app to the cloud that the user asks for by name: telling
/// us an assistant's reply is wrong or harmful, and telling us an idea or a fault of the app.
/// Both are written through <see cref="UserRecordsClient"/>. Neither is ever sent unless the
/// user sends it.
/// </summary>
public static partial class UserRecordsEndpoints
{
    public const string ReportsTable = "reports";
    public const string FeedbackTable = "feedback";

    static readonly string[] Categories = ["harmful", "inaccurate", "private", "other"];
    static readonly string[] FeedbackTypes = ["bug", "feature", "other"];
    static readonly JsonSerializerOptions IndentedJson = new() { WriteIndented = true };

    /// <summary>
    /// One thing the user sent us about the app itself.
    /// </summary>
    public sealed record FeedbackRequest(string? Type, string? Message, string? Email);

    /// <summary>What was flagged, and the two pieces of text involved in what was flagged.</summary>
    public sealed record ReportRequest(string? Category, string? Note,
        string? Response, string? Prompt, string? Model, string? Provider,
        ReportContext? Context);

    /// <summary>
    /// The conditions the flagged reply was produced under: how the conversation was asked for,
    /// how much it could do, and the language of the exchange.
    /// </summary>
    public sealed record ReportContext(string? ChatKind, string? Trust,
        string? Tools, string? Language);

    public static WebApplication MapUserRecordsEndpoints(this WebApplication app)
    {
        app.MapPost("/api/reports", HandleReportAsync).RequireLocalUser();
        app.MapPost("/api/feedback", HandleFeedbackAsync).RequireLocalUser();
        return app;
    }

    /// <summary>
    /// Records that an assistant's reply is wrong or harmful: a copy is kept on this machine
    /// first, then the record is sent to the cloud.
    /// </summary>
    static async Task<IResult> HandleReportAsync(
        ReportRequest body,
        UserRecordsClient records,
        HostTelemetry telemetry,
        ILoggerFactory loggers,
        CancellationToken ct)
    {
        // Category must match one of the four values exactly, and the reply text must be
        // non-empty. The prompt is optional. A bad report gets a 400, while bad feedback gets a
        // 200 with ok=false.
        if (body.Category is null || !Categories.Contains(body.Category)
            || string.IsNullOrEmpty(body.Response))
            return Results.BadRequest(new { error = "invalid_report", message = "A report names a category and the reply it is about." });

        var logger = loggers.CreateLogger("DalraDex.Mcp.Endpoints.UserRecords");
        // The round-trip format carries sub-second digits, and the file name below is built from
        // it.
        var submittedAt = DateTimeOffset.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
        // A report with no model is stored and counted under "default".
        var model = string.IsNullOrEmpty(body.Model) ? "default" : body.Model;
        var identity = telemetry.Identity;
        // Falls back to the host version when the app sends none. Feedback uses the same rule.
        var appVersion = string.IsNullOrEmpty(identity.AppVersion) ? identity.HostVersion : identity.AppVersion;

        // The record is assembled once so that what this machine keeps and what the cloud
        // receives can never silently diverge.
        var copy = new Dictionary<string, string>
        {
            ["category"] = body.Category,
            ["model"] = model,
            ["appVersion"] = appVersion,
            ["submittedAt"] = submittedAt
        };
        AddIfSet(copy, "provider", body.Provider);
        AddIfSet(copy, "note", body.Note);
        AddIfSet(copy, "response", body.Response);
        AddIfSet(copy, "prompt", body.Prompt);

        // The local copy goes down before anything is sent, as its own file per record,
        // timestamped to the millisecond.
        string? savedPath = null;
        try
        {
            var reports = FilerPaths.In(ReportsTable);
            Directory.CreateDirectory(reports);
            var path = Path.Combine(reports,
                "report-" + submittedAt.Replace(':', '-').Replace('.', '-') + ".json");
            await AtomicFile.WriteAllTextAsync(path, JsonSerializer.Serialize(copy, IndentedJson), ct);
            savedPath = path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LogLocalCopyFailed(logger, ex);
            telemetry.TrackException(ex, "report_local_copy");
        }

        // A copy of the local record is taken here. The OS, host version, context fields and
        // install id are added below, so they reach the cloud but never the local file.
        var sent = new Dictionary<string, string>(copy)
        {
            ["os"] = OsDescription(),
            ["hostVersion"] = identity.HostVersion
        };
        if (body.Context is { } context)
        {
            AddIfSet(sent, "chatKind", context.ChatKind);
            AddIfSet(sent, "trust", context.Trust);
            AddIfSet(sent, "tools", context.Tools);
            AddIfSet(sent, "language", context.Language);
        }

        // Tied to the install, and only sent while telemetry is active.
        if (telemetry.IsActive && !string.IsNullOrEmpty(identity.InstallId))
            sent["installId"] = identity.InstallId;

        // The 15360-byte limit is applied to the full outgoing record, after every field has been
        // added. The local copy is not clipped.
        UserRecordsClient.ClipToBytes(sent, 15360);

        var result = await records.WriteAsync(ReportsTable, sent, ct);

        // Only a network failure or a timeout is reported, and only with its status, never
        // the text that was sent.
        if (!result.Ok && result.Status is "network" or "timeout")
        {
            telemetry.TrackException(new HttpRequestException("report write failed: " + result.Status),
                "report_write");
        }

        // Only labels and the outcome go to telemetry. The note, reply and prompt text never do.
        var telemetryProps = new Dictionary<string, string>
        {
            ["category"] = body.Category,
            ["model"] = model,
            ["appVersion"] = appVersion,
            ["delivered"] = result.Ok ? "true" : "false",
            ["status"] = result.Status
        };
        AddIfSet(telemetryProps, "provider", body.Provider);
        AddIfSet(telemetryProps, "chatKind", body.Context?.ChatKind);
        telemetry.TrackEvent(TelemetryOrigin.Host, "ai_content_report", telemetryProps);

        // "saved" is where the user's local copy is, if there is one; "delivered" is whether
        // the cloud has it.
        return Results.Ok(new { saved = savedPath, delivered = result.Ok });
    }

    static async Task<IResult> HandleFeedbackAsync(
        FeedbackRequest body,
        UserRecordsClient records,
        HostTelemetry telemetry,
        CancellationToken ct)
    {
        // A message of only whitespace counts as missing.
        if (body.Type is null || !FeedbackTypes.Contains(body.Type) || string.IsNullOrWhiteSpace(body.Message))
            return Results.Ok(new { ok = false, error = "invalid" });

        var identity = telemetry.Identity;
        var record = new Dictionary<string, string>
        {
            ["type"] = body.Type,
            ["message"] = body.Message,
            ["appVersion"] = string.IsNullOrEmpty(identity.AppVersion)
                ? identity.HostVersion : identity.AppVersion,
            ["os"] = OsDescription()
        };
        // The email is included only when the user typed one.
        if (!string.IsNullOrEmpty(body.Email)) record["email"] = body.Email;

        var result = await records.WriteAsync(FeedbackTable, record, ct);
        if (result.Ok) return Results.Ok(new { ok = true });

        // Network and timeout failures both reach the caller as "network".
        if (result.Status is "network" or "timeout")
        {
            telemetry.TrackException(new HttpRequestException("feedback write failed: " + result.Status),
                "feedback_write");
            return Results.Ok(new { ok = false, error = "network" });
        }

        // A rate limit and a refused record are told apart; anything else the cloud refuses
        // means this install is configured wrong.
        var error = result.Status switch
        {
            "429" => "rate_limited",
            "400" => "invalid",
            _ => "misconfigured"
        };
        return Results.Ok(new { ok = false, error });
    }

    /// <summary>The platform identifier, e.g. <c>darwin 24.0.0</c>.</summary>
    static string OsDescription()
    {
        // On any other platform, the full runtime OS description becomes the prefix and the
        // version is still appended.
        var prefix = OperatingSystem.IsWindows() ? "win32"
            : OperatingSystem.IsMacOS() ? "darwin"
            : OperatingSystem.IsLinux() ? "linux"
            : System.Runtime.InteropServices.RuntimeInformation.OSDescription;
        var version = Environment.OSVersion.Version;
        // Only the major, minor and build parts are used; the revision is dropped.
        return $"{prefix} {version.Major}.{version.Minor}.{version.Build}";
    }

    static void AddIfSet(System.Collections.Generic.Dictionary<string, string> into, string key, string? value)
    {
        // Only null and "" count as unset. Whitespace is stored as given.
        if (!string.IsNullOrEmpty(value)) into[key] = value!;
    }

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "The local copy of an AI-reply report could not be written")]
    private static partial void LogLocalCopyFailed(ILogger logger, Exception ex);
}
