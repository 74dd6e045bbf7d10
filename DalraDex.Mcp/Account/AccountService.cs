using System.Text.Json;
using Talromex.Native;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DalraDex.Mcp.Account;

/// <summary>
/// Whether the operator is signed in to Filer's own account, and how a sign-in is going.
/// </summary>
public enum AccountState
{
    /// <summary>No session is held.</summary>
    SignedOut,

    /// <summary>A sign-in is in flight.</summary>
    SigningIn,

    /// <summary>Signed in, and a session is held.</summary>
    SignedIn,
}

/// <summary>Why a sign-in did not finish.</summary>
public enum AccountSignInFailure
{
    /// <summary>The operator cancelled it.</summary>
    Denied,

    /// <summary>It was not finished within the allotted time.</summary>
    TimedOut,

    /// <summary>The sign-in service could not be reached.</summary>
    Unreachable,

    /// <summary>Any other failure.</summary>
    Failed,
}

/// <summary>What the account screen renders.</summary>
/// <param name="State">Where sign-in stands.</param>
/// <param name="Name">The signed-in operator's display name, when signed in and known.</param>
/// <param name="Email">The signed-in operator's email address, when signed in and known.</param>
/// <param name="LastFailure">Why the last sign-in did not finish, while signed out.</param>
public sealed record AccountStatus(
    AccountState State,
    string? Name,
    string? Email,
    AccountSignInFailure? LastFailure);

/// <summary>
/// Filer's own account: browser sign-in through Talromex, with the session held in the token store.
/// </summary>
public sealed partial class AccountService : IDisposable
{
    private readonly AccountOptions _options;
    private readonly ILogger<AccountService> _logger;
    private readonly NativeClient? _client;

    /// <summary>
    /// _gate guards _pending and _lastFailure; no cancellation or client call is made while it is
    /// held.
    /// </summary>
    private readonly Lock _gate = new();
    private Pending? _pending;
    private AccountSignInFailure? _lastFailure;

    /// <summary>Creates the service. The secret store and the HTTP client are supplied by DI.</summary>
    public AccountService(IOptions<AccountOptions> options, ITokenStore store, ILogger<AccountService> logger, HttpClient? http = null)
    {
        _options = options.Value;
        _logger = logger;

        // With no client configured there is nothing to sign in to, and the feature stays gated.
        if (_options.Enabled)
        {
            // Created only when options enable the feature; otherwise Client throws on every
            // account call.
            _client = new NativeClient(
                new NativeClientOptions(_options.Issuer, _options.ClientId)
                {
                    Audience = _options.Audience ?? Array.Empty<string>(),
                    LoginTimeout = _options.SignInTimeout,
                },
                store,
                http);
        }
    }

    /// <summary>Whether a client is configured at all.</summary>
    public bool Enabled => _client != null;

    /// <summary>The current status. Never throws for being signed out.</summary>
    public async Task<AccountStatus> GetStatusAsync(CancellationToken cancellationToken)
    {
        // Taken first, so an unconfigured service throws before any state is read or changed.
        var client = Client;

        // A sign-in that has not finished answers SigningIn.
        lock (_gate)
        {
            // A sign-in in flight answers SigningIn without asking the client.
            if (_pending != null)
            {
                return new AccountStatus(AccountState.SigningIn, null, null, null);
            }
        }

        NativeSession? session = await client.GetSessionAsync(cancellationToken).ConfigureAwait(false);
        if (session == null)
        {
            // The last failure is shown only while signed out.
            return new AccountStatus(AccountState.SignedOut, null, null, _lastFailure);
        }

        // Name and email come from string claims only; a missing claim or one of another kind
        // gives null.
        return new AccountStatus(AccountState.SignedIn, Claim(session, "name"), Claim(session, "email"), null);
    }

    /// <summary>
    /// Starts a sign-in. Resolves once the browser URL is ready; the sign-in finishes in the background, and
    /// the account screen learns of it by polling <see cref="GetStatusAsync"/>. Starting a new sign-in while
    /// one is open abandons the older one.
    /// </summary>
    public async Task<Uri> BeginSignInAsync(CancellationToken cancellationToken)
    {
        var client = Client;

        // An older sign-in is cancelled before the new one is started.
        CancelSignIn();

        PendingSignIn pending;
        try
        {
            pending = await client.BeginSignInAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (NativeSignInException ex)
        {
            // A sign-in that cannot start is recorded like one that did not finish.
            lock (_gate)
            {
                // Recorded even though nothing was pending, so the screen can show why the start
                // failed.
                _lastFailure = Classify(ex.Failure);
            }

            LogSignInFailed(ex, ex.Failure, ex.Error);
            // Rethrown so the caller also sees the failure.
            throw;
        }

        // Each sign-in owns its token source; WaitAsync disposes it when the sign-in ends.
        var held = new Pending(pending, new CancellationTokenSource());
        Pending? abandoned;
        lock (_gate)
        {
            // Catches a sign-in a concurrent call made after the CancelSignIn above.
            abandoned = _pending;
            _pending = held;
            // A new sign-in clears the failure of the previous one.
            _lastFailure = null;
        }

        // Outside the lock: cancelling runs the continuations waiting on it, and those take this lock.
        abandoned?.Cancel.Cancel();

        // Fire and forget: the sign-in finishes in the background.
        WaitAsync(held);

        return pending.Url;
    }

    /// <summary>Cancels an open sign-in. Safe to call when there is none.</summary>
    public void CancelSignIn()
    {
        Pending? pending;
        lock (_gate)
        {
            pending = _pending;
            _pending = null;
        }

        if (pending == null)
        {
            return;
        }

        // Cancelled outside the lock, because continuations waiting on the token take that lock.
        pending.Cancel.Cancel();
    }

    /// <summary>Signs out, clearing the session.</summary>
    public async Task<SignedOut> SignOutAsync(CancellationToken cancellationToken)
    {
        var client = Client;

        CancelSignIn();

        lock (_gate)
        {
            _lastFailure = null;
        }

        return await client.SignOutAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task WaitAsync(Pending pending)
    {
        try
        {
            // Completes with this sign-in's own token, so cancelling one sign-in never touches
            // another.
            var session = await pending.SignIn.CompleteAsync(pending.Cancel.Token).ConfigureAwait(false);
            LogSignedIn(session.Subject);
        }
        catch (OperationCanceledException) when (pending.Cancel.IsCancellationRequested)
        {
            LogSignInCancelled();
        }
        catch (NativeSignInException ex)
        {
            var failure = Classify(ex.Failure);
            lock (_gate)
            {
                // Only the current sign-in records a failure; an abandoned one must not overwrite
                // a newer one's state.
                if (_pending == pending)
                {
                    _lastFailure = failure;
                }
            }

            LogSignInFailed(ex, ex.Failure, ex.Error);
        }
        catch (Exception ex)
        {
            lock (_gate)
            {
                if (_pending == pending)
                {
                    _lastFailure = AccountSignInFailure.Failed;
                }
            }

            LogSignInCrashed(ex);
        }
        finally
        {
            // Clears _pending only while it is still this sign-in, so a newer one stays in flight.
            // After a success _lastFailure is already null, so status then comes from the client's
            // session.
            lock (_gate)
            {
                if (_pending == pending)
                {
                    _pending = null;
                }
            }

            // This sign-in and its token source are disposed only here, once it has ended.
            pending.SignIn.Dispose();
            pending.Cancel.Dispose();
        }
    }

    /// <summary>
    /// Maps the client's failure onto the account screen's.
    /// </summary>
    internal static AccountSignInFailure Classify(NativeSignInFailure failure) => failure switch
    {
        NativeSignInFailure.Refused => AccountSignInFailure.Denied,
        NativeSignInFailure.TimedOut => AccountSignInFailure.TimedOut,
        NativeSignInFailure.Loopback or NativeSignInFailure.Http => AccountSignInFailure.Unreachable,

        _ => AccountSignInFailure.Failed,
    };

    /// <summary>
    /// Thrown when the account feature is not enabled in the options, i.e. there is no client.
    /// </summary>
    private NativeClient Client =>
        _client ?? throw new InvalidOperationException(
            "The Filer account is not configured (FilerAccount:ClientId is empty).");

    private static string? Claim(NativeSession session, string name)
    {
        if (!session.Claims.TryGetValue(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return value.GetString();
    }

    /// <summary>Releases the client.</summary>
    public void Dispose()
    {
        // The open sign-in is cancelled before the client is released.
        CancelSignIn();

        _client?.Dispose();
    }

    private sealed record Pending(PendingSignIn SignIn, CancellationTokenSource Cancel);

    [LoggerMessage(Level = LogLevel.Information, Message = "Signed in to the Filer account (subject {Subject})")]
    private partial void LogSignedIn(string subject);

    [LoggerMessage(Level = LogLevel.Information, Message = "Account sign-in cancelled")]
    private partial void LogSignInCancelled();

    [LoggerMessage(Level = LogLevel.Warning, Message = "Account sign-in did not finish: {Failure} ({Error})")]
    private partial void LogSignInFailed(Exception ex, NativeSignInFailure failure, string? error);

    [LoggerMessage(Level = LogLevel.Error, Message = "Account sign-in failed unexpectedly")]
    private partial void LogSignInCrashed(Exception ex);
}
