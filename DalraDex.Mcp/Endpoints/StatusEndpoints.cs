/*
 * Serves a local host's HTTP routes for a knowledge-base status report, the list of supported
 * document extensions, and a POST that writes a support-bundle zip. The status handler asks the
 * vault service for its status and combines it with the RAG options, turning any exception into a
 * 500 problem response. The support-bundle route goes through a fixed order: check the loopback
 * caller, read the JSON body, validate it with Check, collect facts with Environment, then write
 * the bundle. SseBusPump separately turns an async event stream into server-sent-event frames and
 * sends ping comments when no event arrives within the heartbeat interval.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DalraDex.Async;
using DalraDex.Rag;
using DalraDex.Rag.Options;
using DalraDex.Rag.Services;
using DalraDex.Mcp.Diagnostics;
using DalraDex.Mcp.Status;
using DalraDex.Mcp.Telemetry;
using TauriKit.Sidecar.Loopback;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DalraDex.Mcp.Endpoints
{
    public sealed record SkillDto(string Name, string Description, string Directory, string RootKind,
        string? License, string? Compatibility, bool Allowed);
}

namespace DalraDex.Mcp.Endpoints
{
    /// <summary>
    /// Writes each event through a writer delegate that the caller supplies, so the pump itself
    /// never touches an HTTP response.
    /// </summary>
    public static class SseBusPump
    {
        /// <summary>
        /// Camel case means a property such as Name appears as name in each data frame.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        };

        /// <summary>
        /// A default for callers to pass in, because PumpAsync itself uses only its
        /// heartbeatInterval argument.
        /// </summary>
        internal static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(30);

        internal static async Task PumpAsync<TEvent>(
            IAsyncEnumerable<TEvent> stream,
            Func<string, CancellationToken, Task> writeFrame,
            TimeSpan heartbeatInterval,
            CancellationToken ct)
        {
            // The pump owns this token, which is linked to ct, and hands it to the release step in
            // finally together with the enumerator.
            using var pumpCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var events = stream.GetAsyncEnumerator(pumpCts.Token);
            // Declared outside the try so that finally can see a MoveNextAsync that is still
            // pending when the loop exits.
            Task<bool>? moveNext = null;
            try
            {
                // A line that starts with a colon is an SSE comment, which clients do not treat as
                // data. It is sent before any wait so the client sees the stream open at once.
                await writeFrame(": connected\n\n", ct);

                // Only one MoveNextAsync is pending at a time, and it survives heartbeat rounds.
                // An event that lands while a ping is being written is therefore still picked up.
                moveNext = events.MoveNextAsync().AsTask();
                while (true)
                {
                    // A fresh delay each round. With a 30 s interval and an event at 45 s, the
                    // tick wins at 30 s and a ping is sent, then the event wins 15 s into the next
                    // delay.
                    var tick = Task.Delay(heartbeatInterval, ct);
                    if (await Task.WhenAny(moveNext, tick) == moveNext)
                    {
                        // A false result means the stream has ended, so the loop stops and the
                        // pump returns.
                        if (!await moveNext) break;
                        var json = JsonSerializer.Serialize(events.Current, JsonOpts);
                        await writeFrame($"data: {json}\n\n", ct);
                        moveNext = events.MoveNextAsync().AsTask();
                        continue;
                    }

                    // A cancelled delay still completes WhenAny, so this throws instead of sending
                    // a ping after cancellation.
                    ct.ThrowIfCancellationRequested();
                    await writeFrame(": ping\n\n", ct);
                }
            }
            finally
            {
                // The release receives the enumerator, any pending move task and the linked
                // source.
                await AsyncEnumeratorRelease.DisposeAsync(events, moveNext, pumpCts);
            }
        }
    }
}

namespace DalraDex.Mcp.Endpoints
{
    public static class StatusEndpoints
    {
        public static void MapStatusEndpoints(this WebApplication app)
        {
            app.MapGet("/api/status", HandleGetStatus);
            app.MapGet("/api/rag/supported-formats", HandleGetSupportedFormats);
        }

        /// <summary>
        /// StatusRequest has no members, so binding it reads nothing from the request. The
        /// cancellation token is the request-aborted token, which is passed to the vault call.
        /// </summary>
        private static async Task<IResult> HandleGetStatus(
            [AsParameters] StatusRequest request,
            FilerVaultService vaultService,
            IOptions<FilerRagOptions> ragOptions,
            CancellationToken cancellationToken)
        {
            try
            {
                var vaultStatus = await vaultService.GetStatusAsync(cancellationToken);
                return Results.Ok(KnowledgeBaseStatus.From(vaultStatus, ragOptions.Value));
            }
            catch (Exception ex)
            {
                return Results.Problem(ex.Message, statusCode: StatusCodes.Status500InternalServerError, title: "Failed to get status");
            }
        }

        private static IResult HandleGetSupportedFormats(SupportedFormats formats)
        {
            // An ordinal sort gives a culture-independent order. For example, md, PDF and docx
            // come out as PDF, docx, md, because uppercase letters sort before lowercase ones.
            var sorted = formats.Extensions.OrderBy(e => e, StringComparer.Ordinal).ToArray();
            return Results.Ok(new { extensions = sorted });
        }
    }

    public sealed class StatusRequest
    {
    }
}

namespace DalraDex.Mcp.Endpoints
{
    public static partial class SupportBundleEndpoints
    {
        /// <summary>
        /// Caps for client-sent shell facts: at most 32 entries are read, and each value is cut to
        /// 200 characters.
        /// </summary>
        internal const int MaxShellFacts = 32;
        internal const int MaxFactLength = 200;

        /// <summary>
        /// Web defaults match property names case-insensitively, so a JSON property named
        /// destination binds to Destination.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

        public static IEndpointRouteBuilder MapSupportBundleEndpoints(this IEndpointRouteBuilder app)
        {
            app.MapPost("/api/diagnostics/support-bundle", async (HttpContext ctx, IConfiguration configuration,
                HostTelemetry telemetry, ILoggerFactory loggers) =>
            {
                // A caller with no loopback identity, or one whose Kind is not local-user, gets a
                // 403 before the body is read.
                var caller = LoopbackAuthentication.LoopbackCaller(ctx.User);
                if (caller is null || caller.Kind != "local-user")
                {
                    return Results.Json(new { error = "support_bundle_caller_refused", message = "Only the window saves support info." }, statusCode: StatusCodes.Status403Forbidden);
                }

                Request? body;
                try
                {
                    // Malformed or empty JSON becomes a 400. A literal null body yields null,
                    // which Check reports as a missing destination.
                    body = await JsonSerializer.DeserializeAsync<Request>(ctx.Request.Body, JsonOptions, ctx.RequestAborted);
                }
                catch (JsonException)
                {
                    return Invalid("The request could not be read.");
                }

                var problem = Check(body);
                if (problem is not null)
                {
                    return Invalid(problem);
                }

                // body cannot be null here, because Check returns a message for a null body.
                var environment = Environment(configuration, telemetry.Diagnostics(), body!.Environment);
                try
                {
                    var result = Diagnostics.SupportBundle.Write(body.Destination!, FilerPaths.Home, environment, body.CrashDumpDir);
                    return Results.Ok(new { filePath = result.FilePath, fileCount = result.FileCount, bytes = result.Bytes });
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    LogWriteFailed(loggers.CreateLogger("DalraDex.Mcp.SupportBundle"), ex, body.Destination!);
                    return Results.Problem(ex.Message, statusCode: StatusCodes.Status500InternalServerError, title: "The support info was not saved");
                }
            });
            return app;
        }

        /// <summary>
        /// Returns the first failing rule, or null if every rule passes. For example, report.zip
        /// fails the full-path rule, and a fully qualified path to out.txt fails the .zip rule.
        /// </summary>
        internal static string? Check(Request? body)
        {
            var destination = body?.Destination;
            if (destination is not { Length: > 0 })
            {
                return "Say where to save the support info.";
            }
            if (!Path.IsPathFullyQualified(destination))
            {
                return "The place to save is not a full path.";
            }
            if (!destination.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                return "Support info is saved as a .zip file.";
            }

            // GetDirectoryName returns null for a root path, which this check rejects.
            var folder = Path.GetDirectoryName(destination);
            if (folder is null || !Directory.Exists(folder))
            {
                return "The folder to save in does not exist.";
            }
            // A folder named like x.zip passes the suffix rule, so it is rejected here.
            if (Directory.Exists(destination))
            {
                return "The place to save is a folder.";
            }

            var crashDumpDir = body?.CrashDumpDir;
            // The crash dump folder is optional: null or empty passes, and only a non-empty
            // relative path is refused.
            if (crashDumpDir is { Length: > 0 } && !Path.IsPathFullyQualified(crashDumpDir))
            {
                return "The crash dump folder is not a full path.";
            }
            return null;
        }

        internal static IReadOnlyDictionary<string, string> Environment(IConfiguration configuration, TelemetryPipeDiagnostics telemetry, Dictionary<string, string>? shell)
        {
            // Ordinal key sorting gives the facts a stable order.
            var facts = new SortedDictionary<string, string>(StringComparer.Ordinal)
            {
                ["host.version"] = typeof(SupportBundleEndpoints).Assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
                    .OfType<AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion ?? "",
                ["host.runtime"] = RuntimeInformation.FrameworkDescription,
                ["os"] = RuntimeInformation.OSDescription,
                ["arch"] = RuntimeInformation.OSArchitecture.ToString(),
                ["sendUsageData"] = telemetry.UsageEnabled ? "true" : "false",
                ["sendErrorDiagnostics"] = telemetry.DiagnosticsEnabled ? "true" : "false",
            };
            // Provider facts are added after the built-in facts and overwrite any built-in fact
            // with the same key.
            foreach (var (key, value) in SupportBundle.ProviderFacts(configuration))
            {
                facts[key] = value;
            }
            // Take runs before the key filter, so blank or over-long keys still use up some of the
            // 32 slots. The shell. prefix keeps these entries from replacing host facts.
            foreach (var (key, value) in (shell ?? new Dictionary<string, string>()).Take(MaxShellFacts))
            {
                if (!string.IsNullOrWhiteSpace(key) && key.Length <= 64)
                {
                    facts["shell." + key] = value.Length > MaxFactLength ? value[..MaxFactLength] : value;
                }
            }
            return facts;
        }

        [LoggerMessage(Level = LogLevel.Warning,
            Message = "The support bundle could not be written to {Destination}.")]
        private static partial void LogWriteFailed(ILogger logger, Exception ex, string destination);

        private static IResult Invalid(string message) =>
            Results.Json(new { error = "support_bundle_invalid", message }, statusCode: StatusCodes.Status400BadRequest);

        /// <summary>
        /// Every member is nullable because any of them may be missing from the JSON. Check
        /// enforces which ones are required.
        /// </summary>
        internal sealed record Request(string? Destination, Dictionary<string, string>? Environment, string? CrashDumpDir);
    }
}
