namespace DalraDex.Mcp.Auth;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Identity.Client;
using LogLevel = Microsoft.Extensions.Logging.LogLevel;
using Microsoft.Identity.Client.Extensions.Msal;

/// <summary>
/// Microsoft sign-in.
///
/// The browser is the only door in: a person's password, MFA, and a conditional
/// access policy all happen on microsoft.com, which is the whole reason for a
/// browser and not a password box here. What comes back is a token, and the token
/// is for mail and never for the person's Microsoft profile.
/// </summary>
public sealed partial class MsalMicrosoftSignIn : IMicrosoftSignIn, IDisposable
{
    private readonly MicrosoftSignInOptions _options;
    private readonly string _cacheDirectory;
    private readonly ILogger<MsalMicrosoftSignIn> _logger;
    /// <summary>
    /// Two locks with separate jobs: the semaphore guards only the building of the client, which
    /// awaits; the lock guards the sign-in fields and is never held across an await.
    /// </summary>
    private readonly SemaphoreSlim _clientGate = new(1, 1);
    private readonly Lock _gate = new();
    private IPublicClientApplication? _client;
    /// <summary>
    /// Non-null exactly while an interactive sign-in is running, which is what GetStatusAsync
    /// reports as SigningIn.
    /// </summary>
    private CancellationTokenSource? _signIn;
    private MicrosoftSignInFailure? _lastFailure;
    /// <summary>
    /// Set by CancelSignIn so Finish can tell a person's cancel from the timeout, since both arrive
    /// as a cancellation.
    /// </summary>
    private bool _cancelledByPerson;

    /// <summary>The file the token cache lives in, inside the profile directory.</summary>
    public const string CacheFileName = "microsoft-signin.cache";

    /// <summary>Build, without a client: the Keychain is read lazily, and never at startup.</summary>
    public MsalMicrosoftSignIn(
        IOptions<MicrosoftSignInOptions> options,
        string cacheDirectory,
        ILogger<MsalMicrosoftSignIn> logger)
    {
        _options = options.Value;
        _cacheDirectory = cacheDirectory;
        _logger = logger;
    }

    /// <inheritdoc />
    public bool Enabled => _options.Enabled;

    /// <inheritdoc />
    public async Task<Uri> BeginSignInAsync(CancellationToken ct)
    {
        var client = await ClientAsync(ct).ConfigureAwait(false);

        // The page is handed out the instant the default browser has it, so it can
        // be opened while this call is still waiting for the redirect. One sign-in at
        // a time: a second start takes the first one's place.
        var page = new TaskCompletionSource<Uri>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The timeout is built into the source, so a browser that never comes back ends the wait
        // after SignInTimeout.
        var signIn = new CancellationTokenSource(_options.SignInTimeout);
        lock (_gate)
        {
            // Cancelling the earlier sign-in makes its Finish run. Finish then sees that _signIn
            // already holds the new source and leaves it in place.
            _signIn?.Cancel();
            _signIn?.Dispose();
            _signIn = signIn;
            _lastFailure = null;
        }

        var web = new SystemWebViewOptions
        {
            OpenBrowserAsync = uri =>
            {
                // MSAL calls this instead of launching a browser. Returning at once lets MSAL go
                // on to wait for the loopback redirect while the caller opens the page.
                page.TrySetResult(uri);
                return Task.CompletedTask;
            },
        };

        var interactive = client
            .AcquireTokenInteractive([MicrosoftScopes.Imap, MicrosoftScopes.Smtp])

            // The default browser, not a window MSAL draws itself: that window has no
            // lock and no device signal, so a conditional access policy refuses it.
            .WithUseEmbeddedWebView(false)
            .WithSystemWebViewOptions(web)

            // The chooser only; tenant and audience stay with the authority. Entra's
            // own page lists the accounts already signed in, so none is drawn here.
            .WithPrompt(Prompt.SelectAccount)
            .ExecuteAsync(signIn.Token);

        // Finish is not awaited and runs however the sign-in ends, including cancellation, because
        // of CancellationToken.None. This method returns long before the person is done.
        interactive.ContinueWith(t => Finish(t, signIn), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

        // Normally the page comes first. If the interactive task ends first, it ended before any
        // page existed.
        var first = await Task.WhenAny(page.Task, interactive).ConfigureAwait(false);
        if (first == page.Task)
        {
            return await page.Task.ConfigureAwait(false);
        }

        // Awaiting rethrows the sign-in's own failure. The throw below is reached only if it
        // completed without a page.
        await interactive.ConfigureAwait(false);
        throw new MicrosoftTokenException(
            MicrosoftSignInFailure.Failed,
            "The sign-in ended before it opened a page.");
    }

    private void Finish(Task<AuthenticationResult> done, CancellationTokenSource signIn)
    {
        lock (_gate)
        {
            // Cleared only if the slot still belongs to this sign-in; a newer BeginSignInAsync may
            // have replaced it.
            if (ReferenceEquals(_signIn, signIn))
            {
                _signIn = null;
            }

            if (done.IsCompletedSuccessfully)
            {
                _lastFailure = null;
                LogSignedIn(_logger);
            }
            else
            {
                var cause = done.Exception?.GetBaseException();
                // A cancellation, or MSAL's authentication_canceled, is the person's only when
                // CancelSignIn set the flag; otherwise it is recorded as Unreachable.
                var person = done.IsCanceled
                    || cause is OperationCanceledException
                    || (cause is MsalClientException { ErrorCode: "authentication_canceled" });
                _lastFailure = person
                    ? (_cancelledByPerson ? MicrosoftSignInFailure.Cancelled : MicrosoftSignInFailure.Unreachable)
                    : Classify(cause);
                // Reset so the flag applies only to the sign-in it was set for.
                _cancelledByPerson = false;
                LogSignInEnded(_logger, _lastFailure.Value, cause?.GetType().Name, (cause as MsalException)?.ErrorCode);
            }
        }

        // Outside the lock. BeginSignInAsync may already have disposed a replaced source, and
        // disposing a CancellationTokenSource twice is allowed.
        signIn.Dispose();
    }

    /// <inheritdoc />
    public void CancelSignIn()
    {
        lock (_gate)
        {
            // False when nothing is running, so a stray cancel cannot mark the next sign-in as the
            // person's.
            _cancelledByPerson = _signIn is not null;
            _signIn?.Cancel();
        }
    }

    /// <inheritdoc />
    public async Task<MicrosoftSignInStatus> GetStatusAsync(CancellationToken ct)
    {
        lock (_gate)
        {
            if (_signIn is not null)
            {
                return new MicrosoftSignInStatus(MicrosoftSignInState.SigningIn, null, null);
            }
        }

        // No file and no client: nothing has been signed in, and reading the Keychain
        // here would prompt for a password on every wake.
        if (!Enabled || (_client is null && !File.Exists(Path.Combine(_cacheDirectory, CacheFileName))))
        {
            return new MicrosoftSignInStatus(MicrosoftSignInState.SignedOut, null, _lastFailure);
        }

        var client = await ClientAsync(ct).ConfigureAwait(false);
        var accounts = await client.GetAccountsAsync().ConfigureAwait(false);
        // Only the first cached account is reported, while SignOutAsync removes them all.
        var account = accounts.FirstOrDefault();
        return account is null
            ? new MicrosoftSignInStatus(MicrosoftSignInState.SignedOut, null, _lastFailure)
            : new MicrosoftSignInStatus(MicrosoftSignInState.SignedIn, account.Username, _lastFailure);
    }

    /// <inheritdoc />
    public async Task<MicrosoftToken> GetTokenAsync(IReadOnlyCollection<string> scopes, CancellationToken ct)
    {
        // An empty list is refused as well, and so is any scope outside MicrosoftScopes.Allowed,
        // so a token never reaches past the mailbox.
        if (scopes.Count == 0 || scopes.Any(s => !MicrosoftScopes.Allowed.Contains(s)))
        {
            throw new MicrosoftTokenException(
                MicrosoftSignInFailure.Failed,
                "Only the mailbox scopes are given out.");
        }

        var client = await ClientAsync(ct).ConfigureAwait(false);
        var accounts = await client.GetAccountsAsync().ConfigureAwait(false);
        var account = accounts.FirstOrDefault()
            ?? throw new MicrosoftTokenException(
                MicrosoftSignInFailure.SignInNeeded,
                "No Microsoft account is signed in.");

        try
        {
            // Silent only: a cached or refreshed token, never a browser. A new sign-in goes
            // through BeginSignInAsync.
            var result = await client
                .AcquireTokenSilent(scopes, account)
                .ExecuteAsync(ct)
                .ConfigureAwait(false);
            return new MicrosoftToken(result.AccessToken, result.Account.Username, result.ExpiresOn);
        }
        catch (MsalUiRequiredException ex)
        {
            // Kept so GetStatusAsync can show a listed account that still needs to sign in.
            lock (_gate) { _lastFailure = MicrosoftSignInFailure.SignInNeeded; }
            LogSignInNeeded(_logger, ex.ErrorCode);
            throw new MicrosoftTokenException(
                MicrosoftSignInFailure.SignInNeeded,
                "The Microsoft account needs to sign in again.",
                ex);
        }
        catch (MsalServiceException ex)
        {
            var failure = Classify(ex);
            LogRefreshFailed(_logger, failure, ex.ErrorCode);
            throw new MicrosoftTokenException(
                failure,
                "The Microsoft token could not be refreshed.",
                ex);
        }
    }

    /// <inheritdoc />
    public async Task<bool> SignOutAsync(CancellationToken ct)
    {
        // The same test as GetStatusAsync, so signing out with nothing stored never touches the
        // Keychain.
        if (_client is null && !File.Exists(Path.Combine(_cacheDirectory, CacheFileName)))
        {
            return false;
        }

        var client = await ClientAsync(ct).ConfigureAwait(false);
        // Materialised once; its count decides the result after the removals.
        var accounts = (await client.GetAccountsAsync().ConfigureAwait(false)).ToList();
        foreach (var account in accounts)
        {
            await client.RemoveAsync(account).ConfigureAwait(false);
        }

        lock (_gate) { _lastFailure = null; }
        return accounts.Count > 0;
    }

    /// <summary>
    /// What a failure means: a person to act on it, the network to retry on it, or
    /// nothing to do now.
    /// </summary>
    internal static MicrosoftSignInFailure Classify(Exception? ex)
    {
        // Order matters. MsalUiRequiredException is a kind of MsalServiceException, so checking it
        // before the status-code test keeps a UI-required error with no HTTP status from reading
        // as Unreachable. Both message codes count as AdminApprovalNeeded.
        if (ex is MsalServiceException { ErrorCode: "access_denied" })
        {
            return MicrosoftSignInFailure.Cancelled;
        }
        if (ex is MsalServiceException service && (service.Message.Contains("AADSTS90094", StringComparison.Ordinal) || service.Message.Contains("AADSTS65001", StringComparison.Ordinal)))
        {
            return MicrosoftSignInFailure.AdminApprovalNeeded;
        }
        if (ex is MsalUiRequiredException)
        {
            return MicrosoftSignInFailure.SignInNeeded;
        }
        // A StatusCode of 0 means no HTTP response arrived at all.
        if (ex is MsalServiceException { StatusCode: 0 } or System.Net.Http.HttpRequestException)
        {
            return MicrosoftSignInFailure.Unreachable;
        }

        return MicrosoftSignInFailure.Failed;
    }

    /// <summary>The operating system, separated so the cache storage choice is testable.</summary>
    internal static OSPlatform CurrentPlatform()
        => OperatingSystem.IsMacOS()
            ? OSPlatform.OSX
            : OperatingSystem.IsLinux()
                ? OSPlatform.Linux
                : OSPlatform.Windows;

    /// <summary>The cache storage for an operating system: Keychain on macOS, a plain file on Linux.</summary>
    internal static StorageCreationProperties CacheStorage(
        string directory,
        MicrosoftSignInOptions options,
        OSPlatform platform)
    {
        // Any other platform, Windows here, keeps the builder's default storage.
        var builder = new StorageCreationPropertiesBuilder(CacheFileName, directory);
        if (platform == OSPlatform.Linux)
        {
            builder = builder.WithLinuxUnprotectedFile();
        }
        else if (platform == OSPlatform.OSX)
        {
            builder = builder.WithMacKeyChain(options.KeychainService, options.KeychainAccount);
        }
        return builder.Build();
    }

    private async Task<IPublicClientApplication> ClientAsync(CancellationToken ct)
    {
        // Fast path without the semaphore. The field is read once, so the null check and the
        // return see the same value.
        var existing = _client;
        if (existing is not null)
        {
            return existing;
        }

        // Checked before the gate, so a build without a client id fails at once.
        if (!Enabled)
        {
            throw new MicrosoftTokenException(
                MicrosoftSignInFailure.Failed,
                "Microsoft sign-in is not set up in this build.");
        }

        await _clientGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked again under the gate: another caller may have built the client while this
            // one waited.
            if (_client is not null)
            {
                return _client;
            }

            var client = PublicClientApplicationBuilder
                .Create(_options.ClientId)
                .WithAuthority(_options.Authority, true)

                // The loopback redirect keeps the sign-in in the browser, which is
                // what lets Entra's conditional access pass.
                .WithRedirectUri("http://localhost")
                .Build();

            // The directory has to exist before the cache helper opens its file in it.
            Directory.CreateDirectory(_cacheDirectory);
            var properties = CacheStorage(_cacheDirectory, _options, CurrentPlatform());
            var cacheHelper = await MsalCacheHelper.CreateAsync(properties).ConfigureAwait(false);
            cacheHelper.RegisterCache(client.UserTokenCache);
            // Published only after the cache is registered, so the fast path never hands out a
            // client without its persistent cache.
            _client = client;
            return client;
        }
        finally
        {
            _clientGate.Release();
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        lock (_gate)
        {
            _signIn?.Cancel();
            _signIn?.Dispose();
            _signIn = null;
        }

        _clientGate.Dispose();
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Microsoft sign-in completed")]
    private static partial void LogSignedIn(ILogger logger);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Microsoft sign-in did not complete: {Failure} ({Type} {Code})")]
    private static partial void LogSignInEnded(ILogger logger, MicrosoftSignInFailure failure, string? type, string? code);

    [LoggerMessage(Level = LogLevel.Warning, Message = "A Microsoft token needs the person to sign in again ({Code})")]
    private static partial void LogSignInNeeded(ILogger logger, string? code);

    [LoggerMessage(Level = LogLevel.Warning, Message = "A Microsoft token could not be refreshed: {Failure} ({Code})")]
    private static partial void LogRefreshFailed(ILogger logger, MicrosoftSignInFailure failure, string? code);
}
