/*
 * Maps the account routes under /api/account, all on one group wrapped by
 * CallerScope.RequireLocalUser. Each handler checks AccountService.Enabled before anything else.
 * When the account is off, the status route still answers 200 with enabled = false and the other
 * routes answer 404. FailureCode turns sign-in failures into the snake_case codes shared by the
 * status reply and the failed-start reply.
 */
using DalraDex.Mcp.Account;
using DalraDex.Mcp.Hosting;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Talromex.Native;

namespace DalraDex.Mcp.Endpoints;

/// <summary>
/// The account screen's routes for Filer's own account: read where sign-in stands, start a browser
/// sign-in, cancel it, sign out. The window's alone; an installation without the account configured
/// answers <c>enabled = false</c> and 404 on the rest.
/// </summary>
public static class AccountEndpoints
{
    public static void MapAccountEndpoints(this WebApplication app)
    {
        // All four routes are mapped on this group, so each carries the restriction applied here.
        var group = CallerScope.RequireLocalUser(app.MapGroup("/api/account"));

        group.MapGet("", async (AccountService account, CancellationToken ct) =>
        {
            // The reply is 200 rather than 404, so the screen can tell a disabled account from a
            // failing one.
            if (!account.Enabled)
                return Results.Ok(new { enabled = false });

            var status = await account.GetStatusAsync(ct);
            // Any state other than SigningIn or SignedIn is reported as signedOut. lastFailure is
            // null when no failure is recorded.
            return Results.Ok(new
            {
                enabled = true,
                state = status.State switch
                {
                    AccountState.SigningIn => "signingIn",
                    AccountState.SignedIn => "signedIn",
                    _ => "signedOut",
                },
                status.Name,
                status.Email,
                lastFailure = status.LastFailure is { } failure ? FailureCode(failure) : null,
            });
        });

        group.MapPost("/sign-in", async (AccountService account, CancellationToken ct) =>
        {
            if (!account.Enabled) return Results.NotFound();
            try
            {
                var authorizationUrl = await account.BeginSignInAsync(ct);
                return Results.Ok(new { authorizationUrl = authorizationUrl.AbsoluteUri });
            }
            catch (NativeSignInException ex)
            {
                // Only NativeSignInException becomes a 502; the failure is classified first, then
                // mapped to a code, and the message names nothing specific. Other exceptions
                // propagate.
                return Results.Json(
                    new { message = "The sign-in could not start.", code = FailureCode(AccountService.Classify(ex.Failure)) },
                    statusCode: 502);
            }
        });

        group.MapDelete("/sign-in", (AccountService account) =>
        {
            if (!account.Enabled) return Results.NotFound();
            // Cancelling answers 204 whether or not a sign-in was running.
            account.CancelSignIn();
            return Results.NoContent();
        });

        group.MapPost("/sign-out", async (AccountService account, CancellationToken ct) =>
        {
            if (!account.Enabled) return Results.NotFound();
            var signedOut = await account.SignOutAsync(ct);
            // signedOut comes from WasSignedIn, so it is false when there was nothing to sign out.
            // Revoked is passed through as reported.
            return Results.Ok(new { signedOut = signedOut.WasSignedIn, signedOut.Revoked });
        });
    }

    /// <summary>
    /// Any value not listed, including a future enum member, falls to account_sign_in_failed.
    /// </summary>
    internal static string FailureCode(AccountSignInFailure failure) => failure switch
    {
        AccountSignInFailure.Denied => "account_sign_in_denied",
        AccountSignInFailure.TimedOut => "account_sign_in_timed_out",
        AccountSignInFailure.Unreachable => "account_unreachable",
        _ => "account_sign_in_failed",
    };
}
