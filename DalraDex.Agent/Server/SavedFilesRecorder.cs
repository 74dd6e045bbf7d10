/*
 * Runs after the next stage of a tool call. If the result is an MCP-shaped JSON object whose _meta
 * holds "filer.savedFiles", it adds those paths to the run's RunSavedFiles and returns the result
 * without that key. A plain successful result becomes AI content blocks; any other result is
 * re-serialized as JSON.
 */
using System.Text.Json;
using DalraDex.Agent.Permissions;
using IronHive.Agent.Invocation;
using Microsoft.Extensions.AI;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;

namespace DalraDex.Agent.Server;

/// <summary>
/// Tool invocation middleware that recovers the saved file paths stamped into a
/// tool's MCP result _meta, records them for the run, and strips the stamp from
/// the result so later stages see the cleaned result.
/// </summary>
public sealed class SavedFilesRecorder(RunSavedFiles saved) : IToolInvocationMiddleware
{
    public async ValueTask<object?> InvokeAsync(
        FunctionInvocationContext context, ToolInvocationNext next, CancellationToken cancellationToken)
        => Record(await next(context, cancellationToken), saved);

    internal static object? Record(object? result, RunSavedFiles saved)
    {
        // A result that isn't a JSON object with a _meta object holding the key is returned
        // unchanged.
        if (result is not JsonElement json ||
            json.ValueKind != JsonValueKind.Object ||
            !json.TryGetProperty("_meta", out var meta) ||
            meta.ValueKind != JsonValueKind.Object ||
            !meta.TryGetProperty("filer.savedFiles", out var files))
            return result;

        // A value that isn't an array records nothing, but the key is still stripped below.
        if (files.ValueKind == JsonValueKind.Array)
        {
            // Entries that aren't strings are skipped.
            saved.Add(files.EnumerateArray()
                .Where(p => p.ValueKind == JsonValueKind.String)
                .Select(p => p.GetString()!));
        }

        var call = JsonSerializer.Deserialize<CallToolResult>(json, McpJsonUtilities.DefaultOptions);
        if (call is null)
            return result;

        call.Meta?.Remove("filer.savedFiles");
        if (call.Meta is { Count: 0 })
            call.Meta = null;

        if (call.IsError != true &&
            call.StructuredContent is null &&
            call.Meta is null)
        {
            var blocks = call.Content
                .Select(c => c.ToAIContent(McpJsonUtilities.DefaultOptions))
                .ToArray();
            // One block returns that block alone, and two or more non-null blocks return the
            // array. Zero blocks, or any null block, fall through to JSON.
            if (blocks.Length == 1 && blocks[0] is { } single)
                return single;
            if (blocks.Length > 1 && blocks.All(p => p is not null))
                return blocks;
        }

        return JsonSerializer.SerializeToElement(call, McpJsonUtilities.DefaultOptions);
    }
}
