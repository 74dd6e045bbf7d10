using DalraDex.Mcp.Sessions;
using DalraDex.Mcp.WorkingAgent.AgentTree;
using DalraDex.Rag.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace DalraDex.Mcp.Endpoints;

/// <summary>
/// The RAG chat (<c>/api/chat</c>): one question answered from the indexed folders with the sources it
/// drew on, scoped to the requested folders or, for an agent session, to the session's folder, and
/// told the folder's AGENTS.md instructions. A chat session's streamed turns go through
/// <c>/api/sessions/{id}/chat</c> instead.
/// </summary>
public static class ChatEndpoints
{
    public static void MapChatEndpoints(this WebApplication app)
    {
        app.MapPost("/api/chat", async (
            ChatQuestionRequest request,
            FilerChatService chat,
            ISessionScopeProvider scope,
            AgentContextResolver resolver,
            [FromServices] LocalModelManager? models,
            CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(request?.Message))
                return Results.BadRequest(new { error = "message is required" });

            // The scopes are resolved before the agent prompt, because the prompt is read from the
            // first resolved folder.
            var pathScopes = await ResolvePathScopesAsync(request.PathScopes, scope, ct);
            var agentPrompt = await ResolveAgentContextPromptAsync(pathScopes, resolver, ct);
            ChatResult result;
            try
            {
                result = await chat.ChatWithSourcesAsync(request.Message, pathScopes, agentPrompt, ct);
            }
            catch (InvalidOperationException ex) when (models is { CurrentModel: null })
            {
                return Results.Conflict(new { error = ex.Message, code = "local_model_not_loaded" });
            }
            return Results.Ok(new
            {
                content = result.Content,
                sources = result.Sources,
                retrievalStatus = RetrievalStatusWire.For(result.RetrievalStatus),
            });
        });
    }

    /// <summary>The folders a chat searches: the ones asked for, else the session's own scope, else none (everything).</summary>
    internal static async Task<string[]?> ResolvePathScopesAsync(
        string[]? requested, ISessionScopeProvider? scope, CancellationToken ct)
    {
        // An empty array counts as not asked for and falls through to the session's scope.
        if (requested is { Length: > 0 })
            return requested;
        // Without a session this returns null, which the chat treats as searching every indexed
        // folder.
        return scope?.SessionId is null ? null : await scope.GetPathScopesAsync(ct);
    }

    /// <summary>The AGENTS.md context of the chat's first folder, or null when it has none.</summary>
    internal static async Task<string?> ResolveAgentContextPromptAsync(
        string[]? pathScopes, AgentContextResolver? resolver, CancellationToken ct)
    {
        // Only the first folder's AGENTS.md is used. A folder missing on disk yields no prompt
        // rather than an error.
        if (resolver is null || pathScopes is not [var folder, ..] || !Directory.Exists(folder))
            return null;
        var resolved = await resolver.ResolveAsync(folder, true, ct);
        return resolved.IsEmpty ? null : resolved.Text;
    }
}

/// <summary>A question for the RAG chat, with the folders to search.</summary>
public sealed record ChatQuestionRequest(string? Message, string[]? PathScopes = null);
