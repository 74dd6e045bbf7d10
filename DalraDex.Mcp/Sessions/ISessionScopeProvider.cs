/*
 * Per-session scope: a settable session id, read-only explorer and folder paths, asynchronous path
 * scopes, and a Try-style event publish returning a bool.
 */
using MelnoTro.Host.Protocol;

namespace DalraDex.Mcp.Sessions;

public interface ISessionScopeProvider
{
    string SessionId { get; set; }

    string ExplorerPath { get; }

    string FolderPath { get; }

    Task<string[]> GetPathScopesAsync(CancellationToken ct);

    bool TryPublishEvent(ServerEvent evt);
}
