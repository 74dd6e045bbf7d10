using System.Text.Json.Serialization;
using DalraDex.Mcp.Channels;
using DalraDex.Mcp.WorkingAgent;
using FluxFeed;
using DalraDex.Rag.Options;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace DalraDex.Mcp.Endpoints;

/// <summary>
/// Trigger ingress endpoints — the primary path by which channel plugins
/// (webhooks, file watchers, email pollers) deliver inbound work to the
/// working-agent aggregates.
/// </summary>
public static class TriggerEndpoints
{
	/// <summary>Map the <c>/api/triggers</c> surface.</summary>
	public static IEndpointRouteBuilder MapTriggerEndpoints(this IEndpointRouteBuilder app)
	{
		// Every route here hangs off /api/triggers, so the intake below answers POST
		// /api/triggers/inbound.
		var group = app.MapGroup("/api/triggers");

		group.MapPost("inbound", async (
				[FromBody] InboundTriggerRequest req,
				ChannelRegistry channelRegistry,
				DirectMessages directMessages,
				WorkingAgentStore store,
				ITriggerEnvelopeHandler triggerService,
				IOptions<FilerRagOptions> ragOptions,
				CancellationToken ct) =>
			{
				// All four required fields are checked before any lookup, so a malformed request
				// never reaches the registry or the store. Attachments, Sender and Subject stay
				// optional.
				if (string.IsNullOrWhiteSpace(req.ChannelId))
					return Results.BadRequest(new { error = "channel_id is required" });
				if (string.IsNullOrWhiteSpace(req.SourcePlugin))
					return Results.BadRequest(new { error = "source_plugin is required" });
				if (string.IsNullOrWhiteSpace(req.MessageId))
					return Results.BadRequest(new { error = "message_id is required" });
				if (req.Content is null)
					return Results.BadRequest(new { error = "content is required" });

				// Resolve the target folder. The default channel is the one place Filer
				// itself cannot bind — it watches no folder — so it is answered by the
				// folder the user designated in DalraDex settings, which is what lets
				// mail addressed straight to Filer have somewhere to go. Any other
				// channel binds a folder through its channel plugin, as ever.
				string folderPath;
				// The "default" match ignores case, so "Default" or "DEFAULT" also resolves
				// through the direct-message folder and never consults the channel registry.
				if (string.Equals(
					req.ChannelId,
					"default",
					StringComparison.OrdinalIgnoreCase))
				{
					var direct = await directMessages.GetFolderAsync(ct);
					if (direct is null)
						return Results.NotFound(new
						{
							error = "No Filer folder answers messages sent directly to Filer. "
								+ "Choose one in its DalraDex settings, under Plugins & Skills.",
							code = "no_direct_folder",
						});
					folderPath = direct;
				}
				else
				{
					var channel = await channelRegistry.GetAsync(req.ChannelId);
					if (channel is null)
						return Results.NotFound(new { error = $"Channel '{req.ChannelId}' is not registered" });
					if (string.IsNullOrWhiteSpace(channel.Path))
						return Results.BadRequest(new { error = $"Channel '{req.ChannelId}' has no folder binding" });
					folderPath = channel.Path;
				}

				// The agent is found by the resolved folder path, not by channel id. A channel
				// whose folder has no agent gets 404.
				var agent = await store.GetAgentByPathAsync(folderPath, ct);
				if (agent is null)
					return Results.NotFound(new { error = $"No working agent is bound to folder '{folderPath}'" });
				// Any status but Active gets 409, so a Paused or errored agent is told of no
				// inbound work.
				if (agent.Status != WorkingAgentStatus.Active)
					return Results.Conflict(new
					{
						error = $"Working agent for folder '{folderPath}' is not active (status: {agent.Status})",
					});

				// Persist attachments BEFORE composing the prompt: the model is told the
				// *path* it can read from, never the base64 payload. Multi-megabyte
				// encodings stop stalling the conversation, and the model becomes able
				// to re-read attachments across turns and pass them to tools.
				var content = req.Content;
				// A null or empty list skips persistence and leaves the content exactly as sent.
				// The size bound comes from the RAG options' MaxFileSizeMB.
				if (req.Attachments is { Count: > 0 })
				{
					var persisted = InboundAttachmentPersister.Persist(
						req.Attachments,
						folderPath,
						ragOptions.Value.MaxFileSizeMB);
					content += InboundAttachmentPersister.FormatMention(persisted);
				}

				// TriggeredAt is stamped in UTC at intake, not when the detached run actually
				// starts.
				var envelope = new TriggerEnvelope.Inbound(
					AgentId: agent.Id,
					TriggeredAt: DateTimeOffset.UtcNow,
					ChannelId: req.ChannelId,
					SourcePlugin: req.SourcePlugin,
					MessageId: req.MessageId,
					Content: content,
					Sender: req.Sender,
					Subject: req.Subject);

				// Respond 202 Accepted *immediately*. The trigger itself is only intake:
				// the work it starts is a forwarder run and, for a new conversation,
				// LLM title generation — minutes, not milliseconds.
				// Callers uniformly treat a timeout as a delivery failure, so blocking
				// on the whole run would turn slow work into lost messages.
				//
				// The run is detached: it must not be tied to this request.
				_ = Task.Run(() => triggerService.HandleTriggerAsync(envelope), CancellationToken.None);

				// The echoed folder lets the caller see which folder a "default" delivery resolved
				// to.
				return Results.Accepted(value: new
				{
					agent_id = agent.Id,
					channel_id = req.ChannelId,
					folder = folderPath,
				});
			});

		return app;
	}
}

/// <param name="ChannelId">Channel id: explicitly named, or inferred by the caller from its folder.</param>
/// <param name="SourcePlugin">Plugin identifier (e.g. <c>dalradex.mail</c>, <c>dalradex.webhook</c>).</param>
/// <param name="MessageId">Stable id from the source for idempotency.</param>
/// <param name="Content">Body text to deliver to the agent.</param>
/// <param name="Attachments">Optional base64-encoded attachments the agent may inspect.</param>
/// <param name="Sender">Sender identity (email address or caller id).</param>
/// <param name="Subject">Subject line for channels that have one.</param>
public sealed record InboundTriggerRequest(
	[property: JsonPropertyName("channel_id")] string ChannelId,
	[property: JsonPropertyName("source_plugin")] string SourcePlugin,
	[property: JsonPropertyName("message_id")] string MessageId,
	[property: JsonPropertyName("content")] string Content,
	[property: JsonPropertyName("attachments")] IReadOnlyList<InboundAttachmentDto>? Attachments = null,
	[property: JsonPropertyName("sender")] string? Sender = null,
	[property: JsonPropertyName("subject")] string? Subject = null);

/// <summary>Inline attachment carried by an inbound trigger; saved beside the bound folder before the agent is told of it.</summary>
/// <param name="Filename">Attachment filename.</param>
/// <param name="ContentBase64">Base64-encoded bytes.</param>
public sealed record InboundAttachmentDto(
	[property: JsonPropertyName("filename")] string Filename,
	[property: JsonPropertyName("content_base64")] string ContentBase64);
