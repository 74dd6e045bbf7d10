using Microsoft.Extensions.AI;

namespace DalraDex.Agent.Mcp;

/// <summary>
/// Manages connection to the filer-host MCP server.
/// </summary>
public interface IFilerHostConnection : IAsyncDisposable
{
    /// <summary>
    /// Gets whether the connection is active.
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// Connects to the filer-host MCP server.
    /// </summary>
    Task ConnectAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Disconnects from the filer-host MCP server.
    /// </summary>
    Task DisconnectAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets all filer-host tools as AITool instances.
    /// </summary>
    Task<IReadOnlyList<AITool>> GetToolsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads and parses a document (csv/docx/xlsx/pptx/json/xml/pdf/html/yaml/text) by calling the host's
    /// <c>host_file_read_text</c> tool. The host parses container formats — docx is a zip,
    /// csv can be TSV/semicolon-delimited — so <c>System.IO.File</c> silently yields nothing useful on .docx.
    /// Falls back to a plain UTF-8 read only when the host doesn't expose the tool.
    /// <example>
    /// await host.ReadDocumentAsync(@"Documents\budget.xlsx") is a formatted grid, not 10 KB of
    /// PK\u0003\u0004 and control characters.
    /// </example>
    /// </summary>
    Task<string> ReadDocumentAsync(string filePath, CancellationToken cancellationToken = default);
}
