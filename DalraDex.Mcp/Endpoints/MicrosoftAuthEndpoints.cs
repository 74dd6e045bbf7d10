/*
 * Maps the loopback HTTP routes that let the window read, start, cancel and end a Microsoft
 * sign-in, plus one route that hands an access token to the plugin runtime. Each handler first
 * checks the loopback caller kind, then whether sign-in is enabled, and only then calls the
 * injected IMicrosoftSignIn. Failures are returned as JSON with codes built by FailureCode rather
 * than the library's own errors. The token route also reads a JSON body and rejects any scope
 * outside MicrosoftScopes.Allowed before asking for a token.
 */
using System.Text.Json;
using DalraDex.Mcp.Auth;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Identity.Client;
using TauriKit.Sidecar.Loopback;

namespace DalraDex.Mcp.Endpoints;

/// <summary>
/// The loopback routes that run a Microsoft sign-in.
///
/// <para>Reading the status, starting, cancelling and ending the sign-in are the
/// <b>window's</b> alone: any other caller gets <c>403</c>. Handing the access
/// token out goes the other way: only the plugin runtime may ask for it, and only
/// for the allowed mailbox scopes.</para>
/// </summary>
public static class MicrosoftAuthEndpoints
{
    /// <summary>
    /// Web defaults match property names without regard to case, so a body like {"scopes":[...]}
    /// binds to TokenRequest.Scopes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static void MapMicrosoftAuthEndpoints(this WebApplication app)
    {
        // The empty pattern below puts the status GET on the group prefix itself.
        var group = app.MapGroup("/api/auth/microsoft");

        group.MapGet("", async (
            HttpContext ctx,
            IMicrosoftSignIn signIn,
            CancellationToken ct) =>
        {
            // The caller check runs before the Enabled check, so a refused caller gets 403 and
            // cannot learn whether sign-in is enabled.
            if (!IsWindow(ctx)) return Refused();

            if (!signIn.Enabled)
                return Results.Ok(new { enabled = false });

            var status = await signIn.GetStatusAsync(ct);
            // Any state other than SigningIn or SignedIn is reported as "signedOut".
            var state = status.State switch
            {
                MicrosoftSignInState.SigningIn => "signingIn",
                MicrosoftSignInState.SignedIn => "signedIn",
                _ => "signedOut",
            };
            return Results.Ok(new
            {
                enabled = true,
                state,
                status.Account,
                lastFailure = status.LastFailure is { } failure ? FailureCode(failure) : null,
            });
        });

        group.MapPost("/sign-in", async (
            HttpContext ctx,
            IMicrosoftSignIn signIn,
            CancellationToken ct) =>
        {
            if (!IsWindow(ctx)) return Refused();
            // When sign-in is disabled, the routes that change state return 404, while the status
            // route answers 200 with enabled false.
            if (!signIn.Enabled) return Results.NotFound();

            try
            {
                var authorizationUrl = await signIn.BeginSignInAsync(ct);
                return Results.Ok(new { authorizationUrl = authorizationUrl.AbsoluteUri });
            }
            catch (Exception ex) when (ex is MicrosoftTokenException or MsalException)
            {
                // A failure to start is reported as a code of our own, not MSAL's.
                var failure = ex is MicrosoftTokenException typed
                    ? typed.Failure
                    : MsalMicrosoftSignIn.Classify(ex);
                // Only MicrosoftTokenException and MsalException become 502; any other exception
                // is not caught here.
                return Results.Json(
                    new { message = "The sign-in could not start.", code = FailureCode(failure) },
                    statusCode: 502);
            }
        });

        group.MapDelete("/sign-in", (HttpContext ctx, IMicrosoftSignIn signIn) =>
        {
            if (!IsWindow(ctx)) return Refused();
            if (!signIn.Enabled) return Results.NotFound();

            // Returns 204 whether or not a sign-in was in progress, since the result of
            // CancelSignIn is not checked.
            signIn.CancelSignIn();
            return Results.NoContent();
        });

        group.MapPost("/sign-out", async (
            HttpContext ctx,
            IMicrosoftSignIn signIn,
            CancellationToken ct) =>
        {
            if (!IsWindow(ctx)) return Refused();
            if (!signIn.Enabled) return Results.NotFound();

            var signedOut = await signIn.SignOutAsync(ct);
            return Results.Ok(new { signedOut });
        });

        group.MapPost("/token", async (
            HttpContext ctx,
            IMicrosoftSignIn signIn) =>
        {
            // The one runtime-only surface on this service.
            var caller = LoopbackAuthentication.LoopbackCaller(ctx.User);
            // A missing caller or any other kind, including the window, is refused here.
            if (caller is not { Kind: "plugin-runtime" })
            {
                return Results.Json(
                    new { code = "microsoft_token_caller_refused", message = "Only the plugin runtime asks for a token." },
                    statusCode: 403);
            }

            if (!signIn.Enabled) return Results.NotFound();

            TokenRequest? request;
            try
            {
                // A body of JSON null gives a null request, and that falls through to the scope
                // check below and is refused there.
                request = await JsonSerializer.DeserializeAsync<TokenRequest>(
                    ctx.Request.Body, JsonOptions, ctx.RequestAborted);
            }
            catch (JsonException)
            {
                // Unreadable JSON shares the scope-refused code, so the caller sees one code for
                // every bad request.
                return Results.Json(
                    new { code = "microsoft_scope_refused", message = "The token request could not be read." },
                    statusCode: 400);
            }

            // Checked before anything touches the cache: the caller cannot widen
            // the grant beyond the allowed scopes.
            var scopes = request?.Scopes;
            // A single scope outside the list rejects the whole request: ["A","B"] fails if only A
            // is allowed. An empty array is refused too.
            if (scopes is null || scopes.Length == 0 || scopes.Any(
                static scope => !MicrosoftScopes.Allowed.Contains(scope)))
            {
                return ScopeRefused();
            }

            try
            {
                var token = await signIn.GetTokenAsync(scopes, ctx.RequestAborted);
                return Results.Ok(new
                {
                    accessToken = token.AccessToken,
                    account = token.Account,
                    expiresAt = token.ExpiresAt,
                });
            }
            catch (MicrosoftTokenException ex)
            {
                // A refused token never reports success.
                var status = ex.Failure == MicrosoftSignInFailure.SignInNeeded ? 409 : 502;
                // SignInNeeded gives 409, so it is kept apart from upstream failures, which give
                // 502. Exceptions other than MicrosoftTokenException are not caught here.
                return Results.Json(
                    new { code = FailureCode(ex.Failure), message = ex.Message },
                    statusCode: status);
            }
        });
    }

    /// <summary>
    /// Used for a missing, empty or disallowed scope list.
    /// </summary>
    private static IResult ScopeRefused() => Results.Json(
        new { code = "microsoft_scope_refused", message = "Only the mailbox scopes are given out." },
        statusCode: 400);

    /// <summary>Only the visible window may sign in or out. Any other loopback
    /// caller must not flip the service's sign-in state or re-prompt.</summary>
    private static bool IsWindow(HttpContext ctx) =>
        LoopbackAuthentication.LoopbackCaller(ctx.User) is { Kind: "local-user" };

    /// <summary>
    /// Shared by the four window-only routes, so all of them refuse with the same code.
    /// </summary>
    private static IResult Refused() => Results.Json(
        new { code = "microsoft_sign_in_caller_refused", message = "Only the window starts or ends a Microsoft sign-in." },
        statusCode: 403);

    /// <summary>
    /// Any failure value not listed falls through to the generic "microsoft_sign_in_failed" code.
    /// </summary>
    internal static string FailureCode(MicrosoftSignInFailure failure) => failure switch
    {
        MicrosoftSignInFailure.Cancelled => "microsoft_sign_in_cancelled",
        MicrosoftSignInFailure.TimedOut => "microsoft_sign_in_timed_out",
        MicrosoftSignInFailure.AdminApprovalNeeded => "microsoft_admin_approval_needed",
        MicrosoftSignInFailure.Unreachable => "microsoft_unreachable",
        MicrosoftSignInFailure.SignInNeeded => "microsoft_sign_in_needed",
        _ => "microsoft_sign_in_failed",
    };

    /// <summary>
    /// Scopes is nullable because the JSON property may be absent, and the scope check handles that
    /// case.
    /// </summary>
    private sealed record TokenRequest(string[]? Scopes);
}
