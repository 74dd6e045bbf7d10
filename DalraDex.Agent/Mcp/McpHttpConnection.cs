using DalraDex.Agent.Config;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Client;

namespace DalraDex.Agent.Mcp;

/// <summary>
/// An MCP client over Streamable HTTP to a server of the host, carrying the host's bearer token
/// (<see cref="HostAuth.Handler"/>). The common part of <see cref="FilerHostConnection"/> and <see cref="PluginMcpConnection"/>.
/// </summary>
public abstract class McpHttpConnection(string? endpoint, string name, ILogger? logger) : IAsyncDisposable
{
    private McpClient? _client;

    public bool IsConnected => _client is not null;

    protected McpClient? Client => _client;

    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // A second connect while connected does nothing.
        if (_client is not null)
            return;
        if (string.IsNullOrWhiteSpace(endpoint))
            throw new InvalidOperationException($"No address is set for the {name} MCP server.");
        // The transport is given ownership of this HttpClient (ownsHttpClient below), so it is not
        // disposed here.
        var http = new HttpClient(HostAuth.Handler(endpoint));
        var transport = new HttpClientTransport(new HttpClientTransportOptions
        {
            Endpoint = new Uri(endpoint),
            TransportMode = HttpTransportMode.StreamableHttp,
            Name = name,
        }, http, null, ownsHttpClient: true);
        // The client is stored only after CreateAsync completes. A failure leaves IsConnected
        // false, so a later ConnectAsync tries again.
        _client = await McpClient.CreateAsync(transport, new McpClientOptions
        {
            ClientInfo = new() { Name = "dalradex", Version = "1.0" },
        }, null, cancellationToken);
        logger?.LogInformation("Connected to the {Name} MCP server at {Endpoint}", name, endpoint);
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        // Exchange takes the client out in one step, so only one of two concurrent disconnects
        // disposes it. Later calls find null and return.
        if (Interlocked.Exchange(ref _client, null) is { } client)
            await client.DisposeAsync();
    }

    public async Task<IReadOnlyList<AITool>> GetToolsAsync(CancellationToken cancellationToken = default)
    {
        // When not connected, an empty list is returned instead of an exception.
        if (_client is not { } client)
            return [];
        var tools = await client.ListToolsAsync(cancellationToken: cancellationToken);
        return [.. tools];
    }

    /// <summary>
    /// Disposal is a disconnect without a cancellation token.
    /// </summary>
    public ValueTask DisposeAsync() => new(DisconnectAsync());
}
