using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Talromex.Native;
/// <summary>
/// Answer from the token endpoint that the client understands. The identity rides in
/// the ID token; the access token opens `/userinfo` and ASP.NET Core's
/// `AddJwtBearer`.
/// </summary>
/// <param name="AccessToken">Bearer token for the backend and `AddJwtBearer`.</param>
/// <param name="RefreshToken">Rotating refresh token; `null` when the client cannot rotate.</param>
/// <param name="IdToken">Identity JWT, checked against the discovered issuer.</param>
/// <param name="ExpiresIn">Lifetime of the access token in seconds.</param>
/// <param name="Scope">Granted scope, space separated.</param>
internal sealed record TokenResponse(
    [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("refresh_token")] string? RefreshToken = null,
    [property: JsonPropertyName("id_token")] string? IdToken = null,
    [property: JsonPropertyName("expires_in")] long? ExpiresIn = null,
    [property: JsonPropertyName("scope")] string? Scope = null);

/// <summary>What the authorization server says at the well-known address.</summary>
/// <param name="Issuer">Issuer the identity is checked against.</param>
/// <param name="AuthorizationEndpoint">Where the sign-in page lives.</param>
/// <param name="TokenEndpoint">Where the code is traded for an answer.</param>
/// <param name="RevocationEndpoint">Where sign-out ends the tokens; absent at older servers.</param>
/// <param name="UserinfoEndpoint">Where the access token fetches the profile.</param>
/// <param name="JwksUri">The keys the sign-in server's tokens are signed with.</param>
internal sealed record DiscoveryDocument(
    [property: JsonPropertyName("issuer")] string Issuer,
    [property: JsonPropertyName("authorization_endpoint")] string AuthorizationEndpoint,
    [property: JsonPropertyName("token_endpoint")] string TokenEndpoint,
    [property: JsonPropertyName("revocation_endpoint")] string? RevocationEndpoint = null,
    [property: JsonPropertyName("userinfo_endpoint")] string? UserinfoEndpoint = null,
    [property: JsonPropertyName("jwks_uri")] string? JwksUri = null);

/// <summary>An open sign-in in progress, waiting for the redirect in the browser.</summary>
public sealed class PendingSignIn : IDisposable
{
    readonly NativeClient client;

    readonly TcpListener listener;

    readonly string redirectUri;

    readonly string verifier;

    readonly string state;

    readonly string nonce;

    CancellationTokenSource? cancellation = new CancellationTokenSource();

    bool finished;

    /// <summary>How long an accepted connection may stay silent (a browser's preconnect) before the next one is taken.</summary>
    static readonly TimeSpan RequestWait = TimeSpan.FromSeconds(5);

    internal PendingSignIn(NativeClient client, TcpListener listener, Uri url, string redirectUri, string verifier, string state, string nonce)
    {
        this.client = client;
        this.listener = listener;
        this.redirectUri = redirectUri;
        this.state = state;
        this.verifier = verifier;
        this.nonce = nonce;
        Url = url;
    }

    /// <summary>Where the browser must go for the sign-in page.</summary>
    public Uri Url { get; }

    /// <summary>Waits for the redirect, trades the code and returns the session.</summary>
    /// <param name="cancellationToken">Stops waiting and frees the port.</param>
    /// <returns>The opened session.</returns>
    /// <exception cref="NativeSignInException">The sign-in failed or was abandoned.</exception>
    public async Task<NativeSession> CompleteAsync(CancellationToken cancellationToken = default)
    {
        if (finished)
        {
            throw new InvalidOperationException("This sign-in is already over.");
        }

        // Set before any await, so a second CompleteAsync, or a Cancel after this point, does not
        // also stop the listener.
        finished = true;
        var deadline = DateTimeOffset.UtcNow.Add(client.Options.LoginTimeout);
        // Linked to Cancel(), so cancelling the sign-in ends the accept and the delay below.
        using var token = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, cancellation!.Token);
        try
        {
            while (true)
            {
                var incoming = listener.AcceptTcpClientAsync(token.Token).AsTask();
                // A deadline already passed gives a zero delay, which ends the wait at once
                // instead of throwing on a negative span.
                var waiting = Task.Delay((deadline - DateTimeOffset.UtcNow) > TimeSpan.Zero ? deadline - DateTimeOffset.UtcNow : TimeSpan.Zero, token.Token);
                if (await Task.WhenAny(incoming, waiting) == waiting)
                {
                    // When the delay ended because of cancellation, an OperationCanceledException
                    // is raised instead of TimedOut.
                    token.Token.ThrowIfCancellationRequested();
                    throw new NativeSignInException(NativeSignInFailure.TimedOut, $"nobody answered at {client.Options.Issuer} within {client.Options.LoginTimeout:c}. Nothing is open any more — begin again when somebody is in front of the browser.", null);
                }

                using var connection = await incoming;
                using var reading = CancellationTokenSource.CreateLinkedTokenSource(token.Token);
                // Each connection may read for at most RequestWait or the time left before the
                // deadline, whichever is shorter: with 3 s left it gets 3 s, with 20 s left it
                // gets 5 s.
                reading.CancelAfter(TimeSpan.FromTicks(Math.Clamp((deadline - DateTimeOffset.UtcNow).Ticks, 0, RequestWait.Ticks)));
                Dictionary<string, string>? parameters;
                try
                {
                    parameters = await ReadRequestAsync(connection, reading.Token);
                }
                catch (OperationCanceledException) when (!token.Token.IsCancellationRequested)
                {
                    // A silent connection is dropped: the next one may carry the redirect, and the deadline still ends the wait.
                    continue;
                }
                connection.Close();
                // null means the peer closed before the headers ended; the next connection is
                // awaited.
                if (parameters == null)
                {
                    continue;
                }

                // State is checked before error and code, so neither is acted on unless the
                // redirect belongs to this sign-in. A mismatch ends the sign-in.
                if (!Protocol.ConstantTimeEquals(parameters.GetValueOrDefault("state"), state))
                {
                    throw new NativeSignInException(NativeSignInFailure.State, "the answer belongs to another sign-in started on this port", null);
                }

                if (parameters.GetValueOrDefault("error") is { } error)
                {
                    throw new NativeSignInException(NativeSignInFailure.Refused, $"{client.Options.Issuer} did not issue a code ({error})", null);
                }

                if (parameters.GetValueOrDefault("code") is not { } code || code.Length == 0)
                {
                    throw new NativeSignInException(NativeSignInFailure.Refused, $"{client.Options.Issuer} did not issue a code, and it told us nothing about why", null);
                }

                // CancellationToken.None: once the code has arrived, neither the caller nor Cancel
                // interrupts the exchange, so a concurrent Cancel cannot discard a session already
                // being issued.
                return await client.CompleteSignInAsync(code, redirectUri, verifier, nonce, CancellationToken.None);
            }
        }
        finally
        {
            // Runs on every exit, including failures and cancellation, so the port is always
            // freed.
            listener.Stop();
            Ended();
        }
    }

    /// <summary>Gives up waiting and frees the port.</summary>
    /// <remarks>Sets no session; a sign-in finishing concurrently wins and its session stays.</remarks>
    public void Cancel()
    {
        // Cancels even when CompleteAsync is already waiting, which interrupts its accept. In that
        // case CompleteAsync's finally owns stopping the listener, and the early return leaves it
        // to it.
        cancellation?.Cancel();
        if (finished)
            return;
        finished = true;
        listener.Stop();
        Ended();
    }

    /// <inheritdoc />
    /// <remarks>Releases the port; releasing a sign-in not cancelled first is the same as cancelling it.</remarks>
    public void Dispose() => Cancel();

    static async Task<Dictionary<string, string>?> ReadRequestAsync(TcpClient connection, CancellationToken cancellationToken)
    {
        var stream = connection.GetStream();
        var buffer = new byte[8192];
        var received = 0;
        while (true)
        {
            // 8192 bytes without the end of the headers end the sign-in with Http.
            if (received == buffer.Length)
            {
                throw new NativeSignInException(NativeSignInFailure.Http, "the redirect arrived with a request after it", null);
            }

            var read = await stream.ReadAsync(buffer.AsMemory(received), cancellationToken);
            if (read == 0)
            {
                return null;
            }

            received += read;
            // Only the last four bytes are tested. If more bytes arrive in the same read after the
            // blank line, the end is missed and reading goes on until the buffer fills.
            if (received >= 4 && buffer.AsSpan(received - 4, 4).SequenceEqual("\r\n\r\n"u8))
            {
                break;
            }
        }

        // Only the request line is used, e.g. "GET /cb?code=x&state=y HTTP/1.1" gives the target
        // "/cb?code=x&state=y" in request[1].
        var request = Encoding.UTF8.GetString(buffer, 0, received).Split("\r\n")[0].Split(' ');
        // The answer is written before the request is checked, so the browser gets a page even
        // when the request is then rejected.
        await stream.WriteAsync(Http.OkResponse(), cancellationToken);
        await stream.FlushAsync(cancellationToken);
        // Needs method, target and a version starting with "HTTP/".
        if (request.Length < 3 || request[2].Length < 5 || !request[2].StartsWith("HTTP/", StringComparison.Ordinal))
        {
            throw new NativeSignInException(NativeSignInFailure.Http, "the redirect arrived with a request that is not HTTP", null);
        }

        return Http.QueryParameters(request[1]);
    }

    void Ended()
    {
        // Exchange lets only one of Cancel and CompleteAsync's finally dispose the source, even
        // when they race; the other sees null.
        var token = Interlocked.Exchange(ref cancellation!, null);
        token?.Dispose();
    }
}

/// <summary>Why a sign-in could not be completed.</summary>
public enum NativeSignInFailure
{
    /// <summary>The sign-in server could not be reached.</summary>
    Http,

    /// <summary>The well-known document is missing its endpoints or names another issuer.</summary>
    Discovery,

    /// <summary>The token endpoint refused, with its <see cref="NativeSignInException.Error"/>.</summary>
    Token,

    /// <summary>The answer from the user agent carried another nonce than this sign-in asked for.</summary>
    Nonce,

    /// <summary>Redirect and identity disagree about the issuer.</summary>
    Issuer,

    /// <summary>The audience in the identity token is not this client.</summary>
    Audience,

    /// <summary>The identity is expired.</summary>
    Expired,

    /// <summary>The answer from the user agent carried another state than this sign-in generated.</summary>
    State,

    /// <summary>The redirect carried neither a code nor permission to have one.</summary>
    Refused,

    /// <summary>The user agent did not call back.</summary>
    TimedOut,

    /// <summary>The port on which the redirect address listens could not be bound.</summary>
    Loopback,

    /// <summary>The token answer carries no ID token — request the openid scope.</summary>
    IdToken,
}

/// <summary>A sign-in that did not produce a session.</summary>
public sealed class NativeSignInException : Exception
{
    /// <summary>Creates the exception; failing loudly is the only way a backend logs in.</summary>
    /// <param name="failure">Which step failed.</param>
    /// <param name="message">What failed.</param>
    /// <param name="inner">The underlying cause.</param>
    public NativeSignInException(NativeSignInFailure failure, string message, Exception? inner)
        : base(message, inner) =>
        Failure = failure;

    /// <summary>Which step failed.</summary>
    public NativeSignInFailure Failure { get; }

    /// <summary>Error code RFC 6749 attaches to a failed token request.</summary>
    public string? Error { get; init; }

    /// <summary>Description accompanying <see cref="Error"/>, when the server wrote one.</summary>
    public string? ErrorDescription { get; init; }

    /// <summary>HTTP status the token endpoint answered with, when it answered at all.</summary>
    public int? Status { get; init; }
}

/// <summary>
/// Which identity the backend acts as, and until what point the server that issued it
/// stands behind that identity. What <see cref="NativeClient.GetSessionAsync"/> returns.
/// </summary>
/// <param name="Subject">Stable identifier, read from the sub claim.</param>
/// <param name="Claims">Standard claims the sign-in server copies over from the identity token.</param>
/// <param name="AccessTokenExpiresAt">Past this point the device renews, or signs in anew.</param>
public sealed record NativeSession(
    string Subject,
    IReadOnlyDictionary<string, JsonElement> Claims,
    DateTimeOffset AccessTokenExpiresAt);

/// <summary>What signing out did.</summary>
/// <param name="WasSignedIn">A session was opened before; without one sign-out does nothing.</param>
/// <param name="Revoked">Every held token was ended at the sign-in server.</param>
public sealed record SignedOut(bool WasSignedIn, bool Revoked);

/// <summary>
/// A sign-in over the redirect, for a client that has no web authentication facility of
/// its own. <see cref="BeginSignInAsync"/> opens the address the browser is pointed at;
/// the redirect back is answered by the client itself, so nothing outside the process
/// waits for it.
/// </summary>
public sealed class NativeClient : IDisposable
{
    /// <summary>
    /// Lifetime in seconds used when the token answer carries no expires_in.
    /// </summary>
    const long AssumedLifetimeSeconds = 300;

    readonly NativeClientOptions options;

    readonly ITokenStore store;

    readonly HttpClient http;

    readonly bool ownsHttp;

    readonly TimeProvider time;

    /// <summary>
    /// One holder at a time for load, refresh, save and remove, so concurrent callers do not spend
    /// the same rotating refresh token twice.
    /// </summary>
    readonly SemaphoreSlim session = new(1, 1);

    /// <summary>
    /// Cached for the client's lifetime after the first successful fetch; failures are not cached
    /// and are fetched again next time.
    /// </summary>
    DiscoveryDocument? discovery;

    (string Access, long ExpiresAt)? current;

    /// <summary>Creates the client.</summary>
    /// <param name="options">Where to send the browser back, and with which credentials.</param>
    /// <param name="store">Where the open session lives between runs.</param>
    /// <param name="http">Caller-owned HTTP client; without it the client creates one with a 30-second timeout and disposes it.</param>
    /// <exception cref="ArgumentNullException">A mandatory <paramref name="options"/> or <paramref name="store"/> reference is missing.</exception>
    public NativeClient(NativeClientOptions options, ITokenStore store, HttpClient? http = null)
        : this(options, store, http, TimeProvider.System)
    {
    }

    internal NativeClient(NativeClientOptions options, ITokenStore store, HttpClient? http, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(store);
        this.options = options;
        this.store = store;
        this.time = time;
        // Remembers whether the HttpClient was created here, so Dispose releases only its own.
        ownsHttp = http is null;
        this.http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>
    /// Unix seconds from the injected TimeProvider; all expiries are compared in this unit.
    /// </summary>
    long Now => time.GetUtcNow().ToUnixTimeSeconds();

    /// <summary>Opens a sign-in on the loopback port the browser is afterwards pointed at.</summary>
    /// <param name="cancellationToken">Stops waiting for discovery; afterwards bounded by <see cref="NativeClientOptions.LoginTimeout"/> and whatever is cancelled on the sign-in itself.</param>
    /// <returns>The sign-in, with the address to hand to the user.</returns>
    /// <exception cref="NativeSignInException">The port could not be opened or the authorization server could not be reached.</exception>
    public async Task<PendingSignIn> BeginSignInAsync(CancellationToken cancellationToken = default)
    {
        var document = await DiscoverAsync(cancellationToken).ConfigureAwait(false);
        // Port 0 lets the system pick a free port; the redirect below names the same IPv4 loopback
        // address the listener is bound to.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        try
        {
            listener.Start();
        }
        catch (SocketException exception)
        {
            throw new NativeSignInException(NativeSignInFailure.Loopback, "could not listen for the sign-in redirect: " + exception.Message, exception);
        }

        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var redirect = $"http://127.0.0.1:{port}{options.RedirectPath}";
        // Verifier, state and nonce are fresh for every sign-in, and only this PendingSignIn holds
        // them.
        var verifier = Protocol.RandomToken();
        var state = Protocol.RandomToken();
        var nonce = Protocol.RandomToken();
        var query = new List<KeyValuePair<string, string>>
        {
            new("response_type", "code"),
            new("client_id", options.ClientId),
            new("redirect_uri", redirect),
            new("scope", string.Join(' ', options.Scopes)),
            new("state", state),
            new("nonce", nonce),
            new("code_challenge", Protocol.ChallengeFor(verifier)),
            new("code_challenge_method", "S256"),
        };
        // The audience parameter is sent only when one is configured.
        if (options.Audience.Count > 0)
        {
            query.Add(new("audience", string.Join(' ', options.Audience)));
        }

        // An authorization endpoint that already carries a query is extended with "&".
        var separator = document.AuthorizationEndpoint.Contains('?', StringComparison.Ordinal) ? "&" : "?";
        // Every key and value is percent-encoded, e.g. the scopes "openid profile" become
        // "openid%20profile".
        var url = new Uri(document.AuthorizationEndpoint + separator + string.Join('&', query.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value))));
        return new(this, listener, url, redirect, verifier, state, nonce);
    }

    /// <summary>A fresh access token, renewed when it is about to expire.</summary>
    /// <param name="cancellationToken">Stops waiting for the store or the sign-in server and interrupts the refresh.</param>
    /// <returns>The access token, or <see langword="null"/> without a session.</returns>
    /// <remarks>
    /// May throw <see cref="NativeSignInException"/> when the refresh fails for another
    /// reason than a rejected grant.
    /// </remarks>
    public async Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        await session.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var stored = await LoadAsync(cancellationToken).ConfigureAwait(false);
            if (stored is null)
            {
                return null;
            }
            // A token is handed out only while it outlives RefreshAhead. With RefreshAhead at 60
            // s, a token with 50 s left is renewed.
            if (AccessTokenOf(stored) is { Access: var access, ExpiresAt: var expiry } && expiry > Now + (long)options.RefreshAhead.TotalSeconds)
            {
                return access;
            }

            // An expired session with nothing to renew it is removed, so later calls return null
            // without trying again.
            if (stored.RefreshToken is null)
            {
                await RemoveAsync(cancellationToken).ConfigureAwait(false);
                return null;
            }

            return await RefreshAsync(stored, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            session.Release();
        }
    }

    /// <summary>Session from store or <see langword="null"/> anonymous.</summary>
    /// <param name="cancellationToken">Stops waiting for the store.</param>
    public async Task<NativeSession?> GetSessionAsync(CancellationToken cancellationToken = default)
    {
        await session.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await LoadAsync(cancellationToken).ConfigureAwait(false) is { } stored ? ToSession(stored) : null;
        }
        finally
        {
            session.Release();
        }
    }

    /// <summary>Removes the stored session, revokes its tokens and reports whether something was open.</summary>
    /// <param name="cancellationToken">Stops waiting for the store, discovery or revocation.</param>
    /// <returns>"<see cref="SignedOut.WasSignedIn"/>"; "<see cref="SignedOut.Revoked"/>" only when every held token was ended at the server.</returns>
    /// <remarks>Fetches discovery once; a revocation answer other than 200 is not retried.</remarks>
    public async Task<SignedOut> SignOutAsync(CancellationToken cancellationToken = default)
    {
        await session.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var stored = await LoadAsync(cancellationToken).ConfigureAwait(false);
            if (stored is null)
            {
                return new(false, false);
            }

            // A discovery failure does not stop sign-out. The local session is still removed and
            // Revoked stays false.
            string? revocationEndpoint = null;
            try
            {
                revocationEndpoint = (await DiscoverAsync(cancellationToken).ConfigureAwait(false)).RevocationEndpoint;
            }
            catch (NativeSignInException)
            {
            }

            var revoked = false;
            if (revocationEndpoint is not null)
            {
                // A token not held counts as ended. A revocation that fails or answers non-200
                // leaves Revoked false.
                var refresh = stored.RefreshToken is null || await RevokeAsync(revocationEndpoint, stored.RefreshToken, "refresh_token", cancellationToken).ConfigureAwait(false);
                var access = AccessTokenOf(stored) is not { Access: var held } || await RevokeAsync(revocationEndpoint, held, "access_token", cancellationToken).ConfigureAwait(false);
                revoked = refresh && access;
            }

            // Removed whatever the revocation outcome, so sign-out always ends the local session.
            await RemoveAsync(cancellationToken).ConfigureAwait(false);
            return new(true, revoked);
        }
        finally
        {
            session.Release();
        }
    }

    internal NativeClientOptions Options => options;

    internal async Task<NativeSession> CompleteSignInAsync(string code, string redirectUri, string verifier, string nonce, CancellationToken cancellationToken)
    {
        var response = await TokenRequestAsync([
            new("grant_type", "authorization_code"), new("code", code), new("redirect_uri", redirectUri), new("client_id", options.ClientId), new("code_verifier", verifier),
        ], cancellationToken).ConfigureAwait(false);
        // The session's identity comes only from the ID token, so an answer without one opens no
        // session.
        if (response.IdToken is null)
        {
            throw new NativeSignInException(NativeSignInFailure.IdToken, "the answer carries no ID token — request the openid scope", null);
        }

        var document = await DiscoverAsync(cancellationToken).ConfigureAwait(false);
        // Claims are checked against the discovered issuer, this client, this sign-in's nonce and
        // the current time.
        var claims = Protocol.IdTokenClaims(response.IdToken, document.Issuer, options.ClientId, nonce, Now);
        // The lock is taken only around the save. The token exchange and the ID token check run
        // outside it and do not block other callers.
        await session.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return ToSession(await SaveAsync(response, response.RefreshToken, claims, cancellationToken).ConfigureAwait(false));
        }
        finally
        {
            session.Release();
        }
    }

    NativeSession ToSession(StoredSession stored)
    {
        // A missing sub claim gives an empty subject.
        var subject = Protocol.StringClaim(stored.Claims, "sub") ?? "";
        // Without a known access token, for example after a restart with only a refresh token
        // stored, the expiry reads as the Unix epoch.
        return new(subject, stored.Claims, DateTimeOffset.FromUnixTimeSeconds(AccessTokenOf(stored) is { ExpiresAt: var at } ? at : 0));
    }

    (string Access, long ExpiresAt)? AccessTokenOf(StoredSession stored) => current ?? (stored.AccessToken is { } access ? (access, stored.ExpiresAt.GetValueOrDefault()) : null);

    async Task<string?> RefreshAsync(StoredSession stored, CancellationToken cancellationToken)
    {
        TokenResponse response;
        try
        {
            response = await TokenRequestAsync([
                new("grant_type", "refresh_token"), new("refresh_token", stored.RefreshToken!), new("client_id", options.ClientId),
            ], cancellationToken).ConfigureAwait(false);
        }
        catch (NativeSignInException exception) when (exception.Failure == NativeSignInFailure.Token && exception.Error == "invalid_grant")
        {
            await RemoveAsync(cancellationToken).ConfigureAwait(false);
            return null;
        }

        var claims = stored.Claims;
        if (response.IdToken is not null)
        {
            var document = await DiscoverAsync(cancellationToken).ConfigureAwait(false);
            // A refreshed ID token is checked without a nonce, since no sign-in of this run asked
            // for one.
            claims = Protocol.IdTokenClaims(response.IdToken, document.Issuer, options.ClientId, null, Now);
        }

        // A server that does not rotate sends no new refresh token; the old one is kept, otherwise
        // the session would lose its only way to renew.
        await SaveAsync(response, response.RefreshToken ?? stored.RefreshToken!, claims, cancellationToken).ConfigureAwait(false);
        // SaveAsync always sets `current`, so it is not null here.
        return current!.Value.Access;
    }

    async Task<DiscoveryDocument> DiscoverAsync(CancellationToken cancellationToken)
    {
        if (discovery is { } known)
        {
            return known;
        }

        // The issuer option is expected without a trailing slash; one would double it here and
        // fail the comparison below.
        var url = options.Issuer + "/.well-known/openid-configuration";
        string body;
        try
        {
            using var response = await http.GetAsync(url, cancellationToken).ConfigureAwait(false);
            // The body is read before the status check; only a 200 goes on to parsing.
            body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new NativeSignInException(NativeSignInFailure.Http, $"{url} answered HTTP {(int)response.StatusCode}", null);
            }
        }
        catch (HttpRequestException exception)
        {
            throw new NativeSignInException(NativeSignInFailure.Http, "could not reach the authorization server: " + exception.Message, exception);
        }
        catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw new NativeSignInException(NativeSignInFailure.Http, "the authorization server did not answer in time", exception);
        }

        DiscoveryDocument? document;
        try
        {
            document = JsonSerializer.Deserialize(body, NativeJsonContext.Default.DiscoveryDocument);
        }
        catch (JsonException exception)
        {
            throw new NativeSignInException(NativeSignInFailure.Discovery, url + ": " + exception.Message, exception);
        }

        if (document is null || string.IsNullOrEmpty(document.AuthorizationEndpoint) || string.IsNullOrEmpty(document.TokenEndpoint))
        {
            throw new NativeSignInException(NativeSignInFailure.Discovery, url + " names no authorization or token endpoint", null);
        }

        // Only the document's issuer loses trailing slashes, so an issuer ending in "/" matches
        // the option written without it.
        if (document.Issuer.TrimEnd('/') != options.Issuer)
        {
            throw new NativeSignInException(NativeSignInFailure.Discovery, "it names the issuer " + document.Issuer + " instead of " + options.Issuer, null);
        }

        discovery = document;
        return document;
    }

    async Task<TokenResponse> TokenRequestAsync(IEnumerable<KeyValuePair<string, string>> form, CancellationToken cancellationToken)
    {
        var document = await DiscoverAsync(cancellationToken).ConfigureAwait(false);
        var (status, body) = await PostFormAsync(document.TokenEndpoint, form, cancellationToken).ConfigureAwait(false);
        if (status == 200)
        {
            try
            {
                // A body of JSON null becomes a JsonException, which reports an unreadable
                // response.
                return JsonSerializer.Deserialize(body, NativeJsonContext.Default.TokenResponse) ?? throw new JsonException("empty");
            }
            catch (JsonException exception)
            {
                throw new NativeSignInException(NativeSignInFailure.Http, "unreadable token response: " + exception.Message, exception);
            }
        }

        // An error body need not be JSON. Then only the status is reported, e.g. "the token
        // endpoint refused the request (HTTP 502)".
        Dictionary<string, JsonElement>? parsed = null;
        try
        {
            parsed = JsonSerializer.Deserialize(body, NativeJsonContext.Default.DictionaryStringJsonElement);
        }
        catch (JsonException)
        {
        }

        parsed ??= [];
        // Falls back to code and detail fields. Error must carry the exact code, since
        // RefreshAsync matches "invalid_grant" on it.
        var error = Protocol.StringClaim(parsed, "error") ?? Protocol.StringClaim(parsed, "code");
        var description = Protocol.StringClaim(parsed, "error_description") ?? Protocol.StringClaim(parsed, "detail");
        var message = new StringBuilder($"the token endpoint refused the request (HTTP {status}");
        if (error is not null)
        {
            message.Append(", ").Append(error);
        }

        message.Append(')');
        if (description is not null)
        {
            message.Append(": ").Append(description);
        }

        throw new NativeSignInException(NativeSignInFailure.Token, message.ToString(), null)
        {
            Error = error,
            ErrorDescription = description,
            Status = status,
        };
    }

    /// <summary>
    /// Any HTTP status is returned to the caller; only transport failures and timeouts throw.
    /// </summary>
    async Task<(int Status, string Body)> PostFormAsync(string url, IEnumerable<KeyValuePair<string, string>> form, CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new FormUrlEncodedContent(form) };
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return ((int)response.StatusCode, body);
        }
        catch (HttpRequestException exception)
        {
            throw new NativeSignInException(NativeSignInFailure.Http, "could not reach the authorization server: " + exception.Message, exception);
        }
        catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw new NativeSignInException(NativeSignInFailure.Http, "the authorization server did not answer in time", exception);
        }
    }

    /// <summary>
    /// Non-200 answers and transport failures give false. The caller's cancellation is not caught
    /// and still propagates.
    /// </summary>
    async Task<bool> RevokeAsync(string endpoint, string token, string hint, CancellationToken cancellationToken)
    {
        try
        {
            return (await PostFormAsync(endpoint, [
                new("token", token), new("token_type_hint", hint), new("client_id", options.ClientId),
            ], cancellationToken).ConfigureAwait(false)).Status == 200;
        }
        catch (NativeSignInException)
        {
            return false;
        }
    }

    async Task<StoredSession?> LoadAsync(CancellationToken cancellationToken)
    {
        var raw = await store.GetAsync(options.StoreKey, cancellationToken).ConfigureAwait(false);
        StoredSession? stored = null;
        if (raw is not null)
        {
            try
            {
                stored = JsonSerializer.Deserialize(raw, NativeJsonContext.Default.StoredSession);
            }
            catch (JsonException)
            {
            }
        }

        // An empty or unreadable store drops the in-memory token too, so a session deleted or
        // corrupted elsewhere is not kept alive by `current`.
        if (stored is null)
        {
            current = null;
        }

        return stored;
    }

    /// <summary>
    /// With a refresh token, only the refresh token and claims reach the store; the access token
    /// lives in `current` alone. After a restart the first GetAccessTokenAsync therefore always
    /// refreshes. Without a refresh token, the access token and its expiry are stored, because
    /// nothing could replace them.
    /// </summary>
    async Task<StoredSession> SaveAsync(TokenResponse response, string? refreshToken, Dictionary<string, JsonElement> claims, CancellationToken cancellationToken)
    {
        // A missing expires_in counts as AssumedLifetimeSeconds, so at Now = 1,000,000 the token
        // runs out at 1,000,300.
        var expiresAt = Now + (response.ExpiresIn ?? AssumedLifetimeSeconds);
        var stored = refreshToken is null
            ? new StoredSession(response.AccessToken, expiresAt, null, claims)
            : new StoredSession(null, null, refreshToken, claims);
        await store.SetAsync(options.StoreKey, JsonSerializer.Serialize(stored, NativeJsonContext.Default.StoredSession), cancellationToken).ConfigureAwait(false);
        current = (response.AccessToken, expiresAt);
        return stored;
    }

    async Task RemoveAsync(CancellationToken cancellationToken)
    {
        // The in-memory token is dropped before the store is touched, so it is gone even if the
        // delete throws.
        current = null;
        await store.DeleteAsync(options.StoreKey, cancellationToken).ConfigureAwait(false);
    }

    public void Dispose()
    {
        session.Dispose();
        if (ownsHttp)
            http.Dispose();
    }
}
