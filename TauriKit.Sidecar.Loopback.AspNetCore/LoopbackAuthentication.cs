namespace TauriKit.Sidecar.Loopback;

using System.Net;
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

/// <summary>Who called over loopback: the kind of client its token was issued to, and the session it is bound to.</summary>
public sealed record LoopbackCaller(string Kind, string? SessionId = null);

/// <summary>
/// The default ValidateToken returns null for every token, so until a validator is set, every
/// request with a bearer header fails.
/// </summary>
public sealed class LoopbackAuthenticationOptions : AuthenticationSchemeOptions
{
  /// <summary>Tells who a bearer token was issued to; <see langword="null"/> for a token the host did not issue.</summary>
  public Func<HttpContext, string, LoopbackCaller?> ValidateToken { get; set; } = static (_, _) => null;
}

/// <summary>The bearer scheme for callers on this machine, each holding a token the host issued to it.</summary>
public static class LoopbackAuthentication
{
  public const string Scheme = "Loopback";
  public const string KindClaim = "loopback_kind";
  public const string SessionClaim = "loopback_session";

  public static AuthenticationBuilder AddLoopbackBearer(this AuthenticationBuilder builder, Action<LoopbackAuthenticationOptions> configure)
  {
    ArgumentNullException.ThrowIfNull(builder);
    return builder.AddScheme<LoopbackAuthenticationOptions, LoopbackAuthenticationHandler>(Scheme, configure);
  }

  /// <summary>The caller this scheme signed in, or <see langword="null"/> when the request carried no valid loopback token.</summary>
  public static LoopbackCaller? LoopbackCaller(ClaimsPrincipal user)
  {
    ArgumentNullException.ThrowIfNull(user);
    // Only an authenticated identity of this scheme counts. A principal from another scheme that
    // carries the same claim types gives null.
    var identity = user.Identities.FirstOrDefault(i => i.IsAuthenticated && i.AuthenticationType == Scheme);
    return identity?.FindFirst(KindClaim)?.Value is { } kind
      ? new LoopbackCaller(kind, identity.FindFirst(SessionClaim)?.Value)
      : null;
  }
}

internal sealed class LoopbackAuthenticationHandler(IOptionsMonitor<LoopbackAuthenticationOptions> options, ILoggerFactory logger, UrlEncoder encoder)
  : AuthenticationHandler<LoopbackAuthenticationOptions>(options, logger, encoder)
{
  protected override Task<AuthenticateResult> HandleAuthenticateAsync()
  {
    // A missing or non-Bearer header gives NoResult rather than Fail, so another scheme can still
    // handle the request.
    string? header = Request.Headers.Authorization;
    if (header is null || !header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
      return Task.FromResult(AuthenticateResult.NoResult());
    // A connection with no remote address passes this check. Only a known address that is not
    // loopback fails.
    if (Context.Connection.RemoteIpAddress is { } remote && !IPAddress.IsLoopback(remote))
      return Task.FromResult(AuthenticateResult.Fail("Only callers on this machine are served."));
    // The token is the text after "Bearer " with the surrounding whitespace trimmed. An empty
    // token still reaches ValidateToken.
    if (Options.ValidateToken(Context, header["Bearer ".Length..].Trim()) is not { } caller)
      return Task.FromResult(AuthenticateResult.Fail("The bearer token was not issued by this host."));
    var claims = new List<Claim> { new(LoopbackAuthentication.KindClaim, caller.Kind) };
    if (caller.SessionId is { } session) claims.Add(new(LoopbackAuthentication.SessionClaim, session));
    // LoopbackCaller looks for this authentication type. It matches because AddLoopbackBearer
    // registers the handler under LoopbackAuthentication.Scheme.
    var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, Scheme.Name));
    return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(principal, Scheme.Name)));
  }
}
