namespace DalraDex.Mcp.Auth;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>Where the sign-in stands, without any token in it.</summary>
public enum MicrosoftSignInState
{
    /// <summary>No Microsoft account is signed in.</summary>
    SignedOut,

    /// <summary>The browser is in front of the person.</summary>
    SigningIn,

    /// <summary>One Microsoft account is signed in.</summary>
    SignedIn,
}

/// <summary>Why a sign-in or a token could not be given out, in plain words.</summary>
public enum MicrosoftSignInFailure
{
    /// <summary>The sign-in was cancelled.</summary>
    Cancelled,

    /// <summary>The sign-in took longer than it may.</summary>
    TimedOut,

    /// <summary>The page could not be reached.</summary>
    Unreachable,

    /// <summary>The person is not signed in.</summary>
    SignInNeeded,

    /// <summary>The organisation has to approve the app.</summary>
    AdminApprovalNeeded,

    /// <summary>Anything else.</summary>
    Failed,
}

/// <summary>What the person sees when asked who is signed in.</summary>
public sealed record MicrosoftSignInStatus(
    MicrosoftSignInState State,
    string? Account,
    MicrosoftSignInFailure? LastFailure);

/// <summary>An access token and the account it belongs to.</summary>
public sealed record MicrosoftToken(
    string AccessToken,
    string Account,
    DateTimeOffset ExpiresAt);

/// <summary>
/// A failure a caller has to act on. The message is a sentence the caller can pass
/// straight to its own type; the token never appears in one.
/// </summary>
public sealed class MicrosoftTokenException(
    MicrosoftSignInFailure failure,
    string message,
    Exception? inner = null)
    : Exception(message, inner)
{
    /// <summary>What went wrong, so a caller can react without reading the message.</summary>
    public MicrosoftSignInFailure Failure { get; } = failure;
}

/// <summary>The door app the app browses to and takes the code back on.</summary>
public interface IMicrosoftSignIn
{
    /// <summary>Whether a Microsoft app is built in at all.</summary>
    bool Enabled { get; }

    /// <summary>Start the browser sign-in and return the page to show first.</summary>
    Task<Uri> BeginSignInAsync(CancellationToken ct);

    /// <summary>Stop waiting for the browser, if a sign-in is running.</summary>
    void CancelSignIn();

    /// <summary>Who, if anyone, is signed in. No network.</summary>
    Task<MicrosoftSignInStatus> GetStatusAsync(CancellationToken ct);

    /// <summary>A token for the asked scopes, refreshed if it is spent.</summary>
    Task<MicrosoftToken> GetTokenAsync(
        IReadOnlyCollection<string> scopes,
        CancellationToken ct);

    /// <summary>Forget the account. False if none was signed in.</summary>
    Task<bool> SignOutAsync(CancellationToken ct);
}

/// <summary>App and authority. Nothing secret.</summary>
public sealed class MicrosoftSignInOptions
{
    /// <summary>The setting section.</summary>
    public const string SectionName = "MicrosoftSignIn";

    /// <summary>Whether a Microsoft app is built in.</summary>
    public bool Enabled => !string.IsNullOrWhiteSpace(ClientId);

    /// <summary>The registered app's client_id.</summary>
    public string ClientId { get; set; } = "";

    /// <summary>Tenant and audience.</summary>
    public string Authority { get; set; } = "https://login.microsoftonline.com/common";

    /// <summary>How long the browser get back before the sign-in gives up.</summary>
    public TimeSpan SignInTimeout { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>Where the Mac Keychain item is filed on macOS.</summary>
    public string KeychainService { get; set; } = "com.evlato.filer.microsoft-signin";

    /// <summary>The account half of that item.</summary>
    public string KeychainAccount { get; set; } = "token-cache";
}
