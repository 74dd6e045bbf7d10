using DalraDex.Mcp.Telemetry;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

using System.Text.Json;

using TauriKit.Sidecar.Loopback;

namespace DalraDex.Mcp.Endpoints;

/// <summary>The telemetry pipe, behind the loopback token and open to the local user's window alone.
/// <c>POST /api/telemetry</c> accepts the renderer's records - events, metrics, reported errors.
/// <c>POST /api/telemetry/shell</c> is the shell's own pipe, the same acceptance under the shell's origin.
/// <c>GET /api/telemetry/diagnostics</c> answers what the pipe holds. <c>POST /api/telemetry/preview</c> enables a
/// preview of the given number of records.</summary>
public static class TelemetryEndpoints
{
	/// <summary>At most this many records in one request.</summary>
	internal const int MaxRecordsPerRequest = 50;

	private static readonly IReadOnlyDictionary<string, string> s_emptyProps = new Dictionary<string, string>();

	/// <summary>
	/// Web defaults read camelCase names and match them without regard to case.
	/// </summary>
	private static readonly JsonSerializerOptions s_json = new(JsonSerializerDefaults.Web);

	/// <summary>Map the telemetry pipe.</summary>
	public static IEndpointRouteBuilder MapTelemetryEndpoints(this IEndpointRouteBuilder app)
	{
		app.MapPost("/api/telemetry",
			(HttpContext ctx, HostTelemetry telemetry, TelemetryRateLimit limit) =>
				AcceptAsync(ctx, telemetry, limit, TelemetryOrigin.Renderer));

		// The shell's own pipe: the same acceptance, with its records held under the shell's origin.
		app.MapPost("/api/telemetry/shell",
			(HttpContext ctx, HostTelemetry telemetry, TelemetryRateLimit limit) =>
				AcceptAsync(ctx, telemetry, limit, TelemetryOrigin.Shell));

		app.MapGet("/api/telemetry/diagnostics", (HttpContext ctx, HostTelemetry telemetry) =>
		{
			var caller = LoopbackAuthentication.LoopbackCaller(ctx.User);
			if (caller is null || caller.Kind != "local-user")
				return Refused();
			return Results.Ok(telemetry.Diagnostics());
		});

		app.MapPost("/api/telemetry/preview", async (HttpContext ctx, HostTelemetry telemetry) =>
		{
			var caller = LoopbackAuthentication.LoopbackCaller(ctx.User);
			if (caller is null || caller.Kind != "local-user")
				return Refused();

			PreviewRequest? request;
			try
			{
				request = await JsonSerializer.DeserializeAsync<PreviewRequest>(
					ctx.Request.Body, s_json, ctx.RequestAborted);
			}
			catch (JsonException)
			{
				return Invalid("The preview request could not be read.");
			}

			// A missing Count reads as 0 and a "null" body as a null request, so both are refused
			// here.
			if (request is null || request.Count is < 1 or > 100)
			{
				return Invalid("A preview covers 1 to 100 records.");
			}

			telemetry.EnablePreview(request.Count);
			return Results.Ok(telemetry.Diagnostics());
		});

		return app;
	}

	/// <summary>Accept what a caller sends through HostTelemetry: events, metrics and reported errors, held under the pipe's
	/// origin.</summary>
	internal static async Task<IResult> AcceptAsync(HttpContext ctx, HostTelemetry telemetry, TelemetryRateLimit limit, TelemetryOrigin origin)
	{
		// Only the local user's window may post records: one pipe, one caller.
		var caller = LoopbackAuthentication.LoopbackCaller(ctx.User);
		if (caller is null || caller.Kind != "local-user")
			return Refused();

		TelemetryBatch? batch;
		try
		{
			batch = await JsonSerializer.DeserializeAsync<TelemetryBatch>(ctx.Request.Body, s_json, ctx.RequestAborted);
		}
		catch (JsonException)
		{
			return Invalid("The telemetry records could not be read.");
		}

		var records = batch?.Records;
		if (records is null)
		{
			return Invalid("A telemetry request carries a records list.");
		}

		// An oversized batch is refused whole, before anything is tracked. An empty list is
		// accepted with 0.
		if (records.Count > MaxRecordsPerRequest)
		{
			return Invalid($"A telemetry request carries at most {MaxRecordsPerRequest} records.");
		}

		// Records being non-null means the batch was non-null. A missing session id is allowed;
		// only a present one must be an id.
		var sessionId = batch!.SessionId;
		if (sessionId is not null && !TelemetryRegistry.IsId(sessionId))
		{
			return Invalid("The session id is not an id.");
		}

		var context = batch.Context;
		if (context is not null)
		{
			// The context is applied before any record is checked, so it takes effect even when
			// none is accepted.
			telemetry.SetShellContext(context.ModelProvider, context.ModelId, context.ResolvedModelId);
		}

		var accepted = 0;
		foreach (var record in records)
		{
			var name = record?.Name;
			if (record is null || name is null || name.Length == 0)
				continue;

			// A token is taken only for a record that has a name, and before the kind is checked.
			// An unknown kind or a metric without a value still spends one but is not counted.
			// Once the limit refuses, the rest of the batch is dropped.
			if (!limit.TryTake(origin))
				break;

			var props = record.Props ?? s_emptyProps;
			switch (record.Kind)
			{
				case "event":
					telemetry.TrackEvent(origin, name, props, batch.SessionId);
					accepted++;
					break;
				// A metric with no value matches no case, so it is not tracked and not counted in
				// accepted.
				case "metric" when record.Value is { } value:
					telemetry.TrackMetric(origin, name, value, props, batch.SessionId);
					accepted++;
					break;
				case "exception":
					// Every origin but Renderer, the shell included, is reported as "filer-ui". A
					// missing message becomes "".
					telemetry.TrackRemoteException(
						origin == TelemetryOrigin.Renderer ? "renderer" : "filer-ui", "exception", name,
						record.Message ?? "", record.Stack, props, batch.SessionId);
					accepted++;
					break;
			}
		}

		return Results.Ok(new { accepted });
	}

	/// <summary>A request the telemetry pipe could not read, as a problem the window can show.</summary>
	private static IResult Invalid(string message) =>
		Results.BadRequest(new { error = "invalid_telemetry_records", message });

	/// <summary>A caller that is not the window, refused with the reason.</summary>
	private static IResult Refused() =>
		Results.Json(new { error = "telemetry_caller_refused", message = "Only the window sends telemetry records." },
			statusCode: StatusCodes.Status403Forbidden);

	/// <summary>The body of POST /api/telemetry (and /api/telemetry/shell).</summary>
	internal sealed record TelemetryBatch(string? SessionId, TelemetryContext? Context, IReadOnlyList<TelemetryRecord>? Records);

	/// <summary>Model identity from the caller, passed on as the shell's context.</summary>
	internal sealed record TelemetryContext(string? ModelProvider, string? ModelId, string? ResolvedModelId);

	/// <summary>One enqueued record: an event, a metric, or a reported error.</summary>
	internal sealed record TelemetryRecord(
		string? Kind,
		string? Name,
		Dictionary<string, string>? Props,
		double? Value,
		string? Message,
		string? Stack);

	/// <summary>The body of POST /api/telemetry/preview.</summary>
	internal sealed record PreviewRequest(int Count);
}

internal sealed class ToolsInFlight
{
	private readonly object _gate = new();
	private readonly List<(string? CallId, string Tool, long SinceMs)> _calls = new();

	public void Started(string callId, string tool, long nowMs)
	{
		lock (_gate)
		{
			// A null tool is held as "tool", so Ended with a null tool can still find it.
			_calls.Add((callId, tool ?? "tool", nowMs));
		}
	}

	public void Ended(string callId, string tool)
	{
		lock (_gate)
		{
			// A call is matched by its id first. Failing that, the first call still open under the
			// same tool name is ended.
			var index = callId is not null ? _calls.FindIndex(c => c.CallId == callId) : -1;
			if (index < 0)
				index = _calls.FindIndex(c => c.Tool == (tool ?? "tool"));
			if (index >= 0)
				_calls.RemoveAt(index);
		}
	}

	public long OldestSinceMs()
	{
		lock (_gate)
			return _calls.Count == 0 ? 0 : _calls.Min(c => c.SinceMs);
	}

	public string? OldestTool()
	{
		lock (_gate)
			return _calls.Count == 0 ? null : _calls.MinBy(c => c.SinceMs).Tool;
	}
}
