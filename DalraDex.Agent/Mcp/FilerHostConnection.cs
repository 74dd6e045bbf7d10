using DalraDex.Agent.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ModelContextProtocol.Protocol;

namespace DalraDex.Agent.Mcp;

/// <summary>The connection to filer-host's own MCP server, which the host maps at its root.</summary>
public sealed class FilerHostConnection(IOptions<FilerAgentOptions> options, ILogger<FilerHostConnection>? logger = null)
    : McpHttpConnection(options.Value.FilerHostUrl.TrimEnd('/') + "/", "filer-host", logger), IFilerHostConnection
{
    private const string ReadTextTool = "host_file_read_text";

    public async Task<string> ReadDocumentAsync(string filePath, CancellationToken cancellationToken = default)
    {
        if (Client is { } client)
        {
            var tools = await GetToolsAsync(cancellationToken);
            // The tool list is fetched on every call. Without a client or without this tool, the
            // file is read straight from the local disk below.
            if (tools.Any(t => t.Name == ReadTextTool))
            {
                var result = await client.CallToolAsync(ReadTextTool, new Dictionary<string, object?> { ["path"] = filePath },
                    cancellationToken: cancellationToken);
                var text = string.Concat(result.Content.OfType<TextContentBlock>().Select(b => b.Text));
                // The text is gathered before the error check because on error the text blocks
                // carry the message, which becomes the IOException message.
                if (result.IsError == true)
                    throw new IOException(text);
                return text;
            }
        }
        return await File.ReadAllTextAsync(filePath, cancellationToken);
    }
}
