using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;
using TauriKit.Sidecar.Loopback;

namespace DalraDex.Mcp.Hosting;

/// <summary>
/// The host's per-launch bearer tokens. Each caller gets its own (<see cref="ClientKind"/>: the window's
/// local-user token, one per agent session, the plugin runtime's, a one-shot's), held only in memory, so a
/// token from an earlier launch or a revoked one is refused. <see cref="Validate"/> is the loopback bearer
/// scheme's check (<c>AddLoopbackBearer(o =&gt; o.ValidateToken = credentials.Validate)</c>).
/// </summary>
public sealed class HostCredentials
{
    /// <summary>
    /// Ordinal comparison, so tokens are case-sensitive: two tokens that differ only in letter case
    /// are distinct keys.
    /// </summary>
    private readonly ConcurrentDictionary<string, LoopbackCaller> _tokens = new(StringComparer.Ordinal);

    /// <summary>Mints a fresh token for <paramref name="kind"/>, bound to <paramref name="sessionId"/> when given.</summary>
    public string Issue(string kind, string? sessionId)
    {
        ArgumentException.ThrowIfNullOrEmpty(kind);
        // 32 random bytes encode to 44 base64 characters with one '=' of padding. Trimming it and
        // swapping '+' and '/' gives a 43-character URL-safe token.
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        _tokens[token] = new LoopbackCaller(kind, sessionId);
        return token;
    }

    /// <summary>Withdraws a token; later requests carrying it are refused.</summary>
    public void Revoke(string? token)
    {
        // A null token is a no-op, so a caller that never received a token can still call Revoke.
        if (token is not null)
            _tokens.TryRemove(token, out _);
    }

    /// <summary>The caller a token stands for, or null when it was never issued here or was revoked.</summary>
    public LoopbackCaller? Validate(HttpContext context, string token) =>
        _tokens.TryGetValue(token, out var caller) ? caller : null;
}
