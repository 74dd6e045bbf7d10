using IronHive.Abstractions.Http;
using IronHive.Abstractions.Messages;
using IronHive.Extensions.AI;
using MelnoTro.Providers.Anthropic;
using MelnoTro.Providers.GoogleAI;
using MelnoTro.Providers.OpenAI;
using MelnoTro.Providers.OpenAI.Compatible;
using Microsoft.Extensions.AI;

namespace MelnoTro.Providers.Declarations;

/// <summary>
/// Turns a <see cref="ProviderDeclaration"/> (and a model id of it) into a client of the SDK on its
/// <see cref="WireFormat"/>.
/// </summary>
/// <remarks>
/// <para>
/// The SDK set is fixed by the wire formats, so a new host is a new declaration and not a new SDK.
/// </para>
/// <para>
/// The factory does not parse a catalog document. The consumer parses its file (or a request body) into
/// <see cref="ProviderDeclaration"/> values and feeds them here.
/// </para>
/// </remarks>
public static class ProviderClientFactory
{
    /// <summary>The header the Anthropic SDK sends its own key in.</summary>
    /// <remarks>
    /// A declared key header may not be this one: the key is sent as <c>Authorization: Bearer</c> or in a
    /// header of the gateway's own.
    /// </remarks>
    private const string AnthropicVendorKeyHeader = "x-api-key";

    /// <summary>The header the Google adapter sends the API key in.</summary>
    /// <remarks>
    /// A placement on this header without a scheme is what the adapter does already, so it needs no extra
    /// header.
    /// </remarks>
    private const string GoogleKeyHeader = "x-goog-api-key";

    /// <summary>The client for <paramref name="modelId"/> on <paramref name="declaration"/>.</summary>
    /// <param name="declaration">a declared provider.</param>
    /// <param name="modelId">the model to address. The model decides the wire format and the base URL
    /// when it declares its own.</param>
    /// <returns>a client of the SDK implementing <paramref name="declaration"/>'s wire format.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="declaration"/> is <c>null</c>.</exception>
    /// <exception cref="ArgumentException">The model id is blank or the declaration is malformed —
    /// naming which setting, because the file it lives in is consumer-owned.</exception>
    /// <remarks>
    /// <para>
    /// The result is an <see cref="IChatClient"/>; see <see cref="CreateGenerator"/> for the generator it
    /// is built on.
    /// </para>
    /// </remarks>
    public static IChatClient Create(ProviderDeclaration declaration, string modelId)
    {
        // CreateGenerator runs before declaration.Id is read, so a null declaration fails there
        // with ArgumentNullException, not with a NullReferenceException here.
        return CreateGenerator(declaration, modelId).AsChatClient(modelId, declaration.Id);
    }

    /// <summary>The SDK's own generator for <paramref name="modelId"/>, without the chat-client layer that
    /// <see cref="Create"/> puts over it.</summary>
    /// <param name="declaration">a declared provider.</param>
    /// <param name="modelId">the model to address.</param>
    /// <returns>the adapter the declaration's wire format selects.</returns>
    public static IMessageGenerator CreateGenerator(ProviderDeclaration declaration, string modelId)
    {
        ArgumentNullException.ThrowIfNull(declaration);
        if (string.IsNullOrWhiteSpace(modelId))
            throw new ArgumentException("The model id is blank.", nameof(modelId));
        if (string.IsNullOrWhiteSpace(declaration.Id))
            throw new ArgumentException("ProviderDeclaration.Id is blank.", nameof(declaration));

        var who = $"Provider '{declaration.Id}'";

        // The model's own declaration, when it carries one; otherwise the provider's.
        ModelDeclaration? model = null;
        // Models may be null, or may lack this id. In both cases model stays null and every value
        // comes from the provider.
        declaration.Models?.TryGetValue(modelId, out model);

        var wire = model?.Wire ?? declaration.Wire;
        // A WireFormat cast from an out-of-range number is caught here. The message shows the raw
        // number next to the valid names.
        if (!Enum.IsDefined(wire))
            throw new ArgumentException(
                $"{who}: the wire format {(int)wire} is not one of {string.Join(", ", Enum.GetNames<WireFormat>())}.", nameof(declaration));

        // The setting name in an error names the URL that was actually used: the model's own or
        // the provider's.
        var baseUrl  = NormalizeBaseUrl(model?.BaseUrl ?? declaration.BaseUrl, who, model?.BaseUrl is null ? "BaseUrl" : $"Models['{modelId}'].BaseUrl");
        var settings = ResolveSettings(declaration, model, modelId, wire, who);
        var placement = ResolvePlacement(declaration, who);

        // A whitespace-only key counts as no key, so it is never sent.
        var key = string.IsNullOrWhiteSpace(declaration.ApiKey) ? null : declaration.ApiKey;
        // The copy is what WithKeyHeader adds the key header to, so the declaration's own
        // dictionary is never changed. Its case-insensitive comparer makes "API-Key" and "api-key"
        // collide there.
        var headers = declaration.Headers is { Count: > 0 } custom
            ? new Dictionary<string, string>(custom, StringComparer.OrdinalIgnoreCase)
            : null;

        // The default arm is only reached by a defined WireFormat value that has no arm here.
        return wire switch
        {
            WireFormat.OpenAIChatCompletions => CreateChatCompletions(baseUrl, key, placement, headers, settings),
            WireFormat.OpenAIResponses       => CreateResponses(baseUrl, key, placement, headers, settings),
            WireFormat.Anthropic             => CreateAnthropic(baseUrl, key, placement, headers, settings, who),
            WireFormat.GoogleAI              => CreateGoogle(baseUrl, key, placement, headers, settings, who),
            _ => throw new ArgumentException($"{who}: the wire format {wire} has no adapter.", nameof(declaration)),
        };
    }

    private static OpenAICompatibleMessageGenerator CreateChatCompletions(
        string baseUrl, string? key, CredentialPlacement? placement, Dictionary<string, string>? headers,
        ResolvedSettings settings)
    {
        var config = new OpenAICompatibleConfig {
            BaseUrl = baseUrl,
            Path = string.Empty,
            ApiKey = key,
            // A declared placement is used as it is; without one the key is sent as a bearer token.
            ApiKeyPlacement = placement ?? CredentialPlacement.Bearer,
            Headers = headers,
        };

        // Only what the declaration set overrides the adapter's defaults.
        if (settings.ConnectTimeout is { } connectTimeout)
            config.ConnectTimeout = connectTimeout;
        if (settings.Timeout is { } timeout)
            config.Timeout = timeout;
        if (settings.StreamIdleTimeout is { } streamIdleTimeout)
            config.StreamIdleTimeout = streamIdleTimeout;
        if (settings.InstructionsPlacement is { } instructionsPlacement)
            config.InstructionsPlacement = instructionsPlacement;
        if (settings.TokenLimitParameter is { } tokenLimitParameter)
            config.TokenLimitParameter = tokenLimitParameter;
        if (settings.CarryImageToolResultsAsUserMessage is { } carry)
            config.CarryImageToolResultsAsUserMessage = carry;

        return new OpenAICompatibleMessageGenerator(config);
    }

    private static OpenAIMessageGenerator CreateResponses(
        string baseUrl, string? key, CredentialPlacement? placement, Dictionary<string, string>? headers,
        ResolvedSettings settings)
    {
        var config = new OpenAIConfig {
            BaseUrl = baseUrl,
            ApiKey = key ?? string.Empty,
            // A declared placement puts the key where the gateway expects it; without one the key is
            // sent as `Authorization: Bearer` (`CredentialPlacement.Bearer`).
            ApiKeyPlacement = placement ?? CredentialPlacement.Bearer,
            Headers = headers,
            MaxRetries = settings.MaxRetries,
        };
        if (settings.ConnectTimeout is { } connectTimeout)
            config.ConnectTimeout = connectTimeout;
        if (settings.Timeout is { } timeout)
            config.Timeout = timeout;
        if (settings.StreamIdleTimeout is { } streamIdleTimeout)
            config.StreamIdleTimeout = streamIdleTimeout;
        return new OpenAIMessageGenerator(config);
    }

    private static AnthropicMessageGenerator CreateAnthropic(
        string baseUrl, string? key, CredentialPlacement? placement, Dictionary<string, string>? headers,
        ResolvedSettings settings, string who)
    {
        // The resolver is set first so that, with no key declared, the SDK is handed no
        // credential. The bearer branch below clears it once a static key is set.
        var config = new AnthropicConfig {
            BaseUrl = baseUrl,
            Headers = headers,
            MaxRetries = settings.MaxRetries,
            ApiKeyResolver = NoVendorCredential,
        };

        if (settings.ConnectTimeout is { } connectTimeout)
            config.ConnectTimeout = connectTimeout;
        if (settings.Timeout is { } timeout)
            config.Timeout = timeout;
        if (settings.StreamIdleTimeout is { } streamIdleTimeout)
            config.StreamIdleTimeout = streamIdleTimeout;
        // With no key, the config keeps the declared headers and the credential-less resolver.
        if (key is null)
            return new AnthropicMessageGenerator(config);

        // Only a missing placement or Authorization with the Bearer scheme (in any case) maps to
        // the SDK's static key. Authorization with any other scheme, or the x-api-key header, is
        // refused below. Any other header carries the key beside the declared headers.
        if (placement is null ||
            placement is { UsesAuthorizationHeader: true } && string.Equals(placement.Scheme, "Bearer", StringComparison.OrdinalIgnoreCase))
        {
            // A bearer key is the SDK's own key, so it is configured statically and the resolver is dropped.
            config.ApiKey = key;
            config.ApiKeyResolver = null;
        }
        else if (placement.UsesAuthorizationHeader || SameHeader(placement.Header, AnthropicVendorKeyHeader))
        {
            throw new ArgumentException(
                $"{who}: the key cannot be sent as '{placement}' on the Anthropic wire; the vendor SDK sends it as 'Authorization: Bearer'. " +
                $"Leave KeyHeader unset for that, or name a header of the gateway's own.");
        }
        else
        {
            config.Headers = WithKeyHeader(headers, placement, key, who);
        }

        return new AnthropicMessageGenerator(config);
    }

    private static GoogleAIMessageGenerator CreateGoogle(
        string baseUrl, string? key, CredentialPlacement? placement, Dictionary<string, string>? headers,
        ResolvedSettings settings, string who)
    {
        var config = new GoogleAIConfig {
            HttpOptions = new Google.GenAI.Types.HttpOptions { BaseUrl = baseUrl },
            Headers = headers,
            // The declared key is the client's key; without one the resolver supplies none rather than
            // letting the vendor SDK look one up elsewhere.
            ApiKey = key,
            ApiKeyResolver = key is null ? NoVendorCredential : null,
        };
        if (settings.ConnectTimeout is { } connectTimeout)
            config.ConnectTimeout = connectTimeout;
        if (settings.Timeout is { } timeout)
            config.Timeout = timeout;
        if (settings.StreamIdleTimeout is { } streamIdleTimeout)
            config.StreamIdleTimeout = streamIdleTimeout;

        // The adapter already sends the key in the Google key header without a scheme; any other
        // placement adds its own key header.
        if (key is not null && placement is not null)
        {
            // A placement on x-goog-api-key with no scheme is skipped, because the adapter already
            // sends the key there and adding it would send it twice. Any Authorization placement
            // reaches WithKeyHeader and is refused there.
            if (!SameHeader(placement.Header, GoogleKeyHeader) || placement.Scheme is not null)
            {
                config.Headers = WithKeyHeader(headers, placement, key, who);
            }
        }

        return new GoogleAIMessageGenerator(config);
    }

    // region ResolvedSettings

    // A connection setting is optional on both declaration types; the effective value of each setting
    // is the model's own, else the provider's, else the adapter's default.
    private sealed record ResolvedSettings(
        TimeSpan? ConnectTimeout, TimeSpan? Timeout, TimeSpan? StreamIdleTimeout, int? MaxRetries,
        InstructionsPlacement? InstructionsPlacement, TokenLimitParameter? TokenLimitParameter,
        bool? CarryImageToolResultsAsUserMessage);

    /// <summary>
    /// The local functions below are static and cannot capture, so the values they share travel in
    /// this struct, passed by ref.
    /// </summary>
    private ref struct ConfigContext
    {
        public ServerSettings? forModel;
        public string modelId;
        public ServerSettings? provider;
        public string who;
        public WireFormat wire;
    }

    private static ResolvedSettings ResolveSettings(
        ProviderDeclaration declaration, ModelDeclaration? model, string modelId, WireFormat wire, string who)
    {
        // The struct is not constructed with new, so every field has to be assigned before it is
        // first passed by ref.
        ConfigContext ctx;
        ctx.modelId = modelId;
        ctx.who = who;
        ctx.wire = wire;
        ctx.provider = declaration.Settings;
        ctx.forModel = model?.Settings;

        var connectTimeout = f(s => s.ConnectTimeout, nameof(ServerSettings.ConnectTimeout), out var connectTimeoutPath, ref ctx);
        var timeout = f(s => s.Timeout, nameof(ServerSettings.Timeout), out var timeoutPath, ref ctx);
        var streamIdleTimeout = f(s => s.StreamIdleTimeout, nameof(ServerSettings.StreamIdleTimeout), out var streamIdleTimeoutPath, ref ctx);
        var maxRetries = f(s => s.MaxRetries, nameof(ServerSettings.MaxRetries), out var maxRetriesPath, ref ctx);
        var instructionsPlacement = f(s => s.InstructionsPlacement, nameof(ServerSettings.InstructionsPlacement), out var instructionsPlacementPath, ref ctx);
        var tokenLimitParameter = f(s => s.TokenLimitParameter, nameof(ServerSettings.TokenLimitParameter), out var tokenLimitParameterPath, ref ctx);
        var carry = f(s => s.CarryImageToolResultsAsUserMessage, nameof(ServerSettings.CarryImageToolResultsAsUserMessage), out var carryPath, ref ctx);
        // A zero or negative timeout is refused; TimeSpan.Zero throws, for example.
        g(connectTimeout, connectTimeoutPath, ref ctx);
        g(timeout, timeoutPath, ref ctx);
        g(streamIdleTimeout, streamIdleTimeoutPath, ref ctx);
        // Zero retries is allowed; only negative counts are refused.
        if (maxRetries is < 0)
            throw new ArgumentException($"{who}: {maxRetriesPath} must not be negative.");
        // Enum values that arrive as arbitrary numbers are checked here, so
        // (InstructionsPlacement)99 is refused.
        if (instructionsPlacement is { } placement && !Enum.IsDefined(placement))
            throw new ArgumentException($"{who}: {instructionsPlacementPath} {(int)placement} is not one of {string.Join(", ", Enum.GetNames<InstructionsPlacement>())}.");
        if (tokenLimitParameter is { } parameter && !Enum.IsDefined(parameter))
            throw new ArgumentException($"{who}: {tokenLimitParameterPath} {(int)parameter} is not one of {string.Join(", ", Enum.GetNames<TokenLimitParameter>())}.");

        // A setting that exists on only some wires is declarable on every wire, but is refused on a wire
        // that would otherwise drop it without a word.
        var onCompatible = ctx.wire is WireFormat.OpenAIChatCompletions;
        // MaxRetries is only passed to the Responses and Anthropic configs. Chat completions and
        // Google would ignore it, so setting it there is refused.
        h(maxRetriesPath, maxRetries is not null, ctx.wire is WireFormat.OpenAIResponses or WireFormat.Anthropic, "OpenAIResponses and Anthropic", ref ctx);
        h(instructionsPlacementPath, instructionsPlacement is not null, onCompatible, "OpenAIChatCompletions", ref ctx);
        h(tokenLimitParameterPath, tokenLimitParameter is not null, onCompatible, "OpenAIChatCompletions", ref ctx);
        h(carryPath, carry is not null, onCompatible, "OpenAIChatCompletions", ref ctx);
        return new(connectTimeout, timeout, streamIdleTimeout, maxRetries, instructionsPlacement, tokenLimitParameter, carry);


        // The model's value wins per setting, not per Settings block. For example, a model that
        // sets only Timeout still takes ConnectTimeout from the provider. The path names whichever
        // declaration supplied the value, so error messages point at the right place.
        static T? f<T>(Func<ServerSettings, T?> read, string name, out string path, ref ConfigContext ctx) where T : struct
        {
            var model = ctx.forModel is { } forModel ? read(forModel) : null;
            if (model is not null) { path = $"Models['{ctx.modelId}'].Settings.{name}"; return model; }
            path = $"Settings.{name}"; return ctx.provider is { } provider ? read(provider) : null;
        }

        static void g(TimeSpan? value, string path, ref ConfigContext ctx)
        {
            if (value is { } set && set <= TimeSpan.Zero)
                throw new ArgumentException($"{ctx.who}: {path} must be greater than zero.");
        }
        static void h(string path, bool set, bool supported, string where, ref ConfigContext ctx)
        {
            if (set && !supported)
                throw new ArgumentException($"{ctx.who}: {path} does not apply on the {ctx.wire} wire (it applies to {where}).");
        }
    }

    // endregion

    // region Helper methods

    // Adds the placement's key header beside the declared ones, refusing a header the declaration
    // already sends.
    private static Dictionary<string, string> WithKeyHeader(
        Dictionary<string, string>? headers, CredentialPlacement placement, string key, string who)
    {
        if (placement.UsesAuthorizationHeader)
            throw new ArgumentException($"{who}: the key cannot be sent as '{placement}' on this wire; name a header of the gateway's own.");

        // A fresh dictionary uses the same case-insensitive comparer as the copy made in
        // CreateGenerator, so duplicate checks behave the same either way.
        var combined = headers ?? new(StringComparer.OrdinalIgnoreCase);
        // The key header fails to add when a declared header has the same name in any case,
        // because both dictionaries use OrdinalIgnoreCase.
        if (!combined.TryAdd(placement.Header, placement.FormatValue(key)))
            throw new ArgumentException($"{who}: '{placement.Header}' is the key header and also a declared header; remove it from {nameof(ProviderDeclaration.Headers)}.");
        return combined;
    }


    /// <summary>
    /// This returns null only when neither KeyHeader nor KeyScheme is set. A scheme alone implies
    /// the Authorization header; for example, KeyScheme "Token" gives "Authorization: Token
    /// &lt;key&gt;".
    /// </summary>
    private static CredentialPlacement? ResolvePlacement(ProviderDeclaration declaration, string who)
    {
        if (string.IsNullOrWhiteSpace(declaration.KeyHeader) && declaration.KeyScheme is null)
            return null;

        var header = string.IsNullOrWhiteSpace(declaration.KeyHeader) ? "Authorization" : declaration.KeyHeader;

        // An unset scheme is "Bearer" on Authorization and none on any other header.
        var onAuthorization = string.Equals(header.Trim(), "Authorization", StringComparison.OrdinalIgnoreCase);
        // The Authorization test trims the header, so " Authorization " still gets the Bearer
        // default.
        var scheme = declaration.KeyScheme switch
        {
            null   => onAuthorization ? "Bearer" : null,
            ""     => null, // explicit opt-out: send the bare credential
            var set => set,
        };
        // Errors from the CredentialPlacement constructor are re-thrown with the provider prefix,
        // and the original is kept as the inner exception.
        try { return new(header, scheme); }
        catch (ArgumentException ex) { throw new ArgumentException($"{who}: {ex.Message}", nameof(declaration), ex); }
    }
    /// <summary>
    /// Validates and canonicalizes a provider base URL from the declaration you are using.
    /// </summary>
    /// <remarks>
    /// The <c>Models['{modelId}'].BaseUrl</c> in the message exists because
    /// <see cref="ProviderClientFactory.CreateGenerator"/> takes the effective URL: a value passed here can belong to
    /// the provider or to a model that declared its own.
    /// </remarks>
    private static string NormalizeBaseUrl(string value, string who, string setting)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException($"{who}: {setting} is blank.");

        // The trimmed text is what gets returned, not the Uri's own rendering of it.
        var url = value.Trim();

        // The URI is the source of truth here: scheme, query, and fragment are exact properties.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var endpoint) ||
            (endpoint.Scheme != Uri.UriSchemeHttp && endpoint.Scheme != Uri.UriSchemeHttps))
            throw new ArgumentException($"{who}: {setting} '{url}' is not an absolute http or https URL.");

        // A query or fragment on an endpoint is either a mistake or a request in disguise: the
        // endpoint is a path, and the rest of a URL does not survive being appended to one.
        if (!string.IsNullOrEmpty(endpoint.Query) || !string.IsNullOrEmpty(endpoint.Fragment))
            throw new ArgumentException($"{who}: {setting} '{url}' has a query or fragment; the endpoint is a path.");

        // Only a trailing '/' is canonicalized; sub-paths (e.g. /v1beta/) are kept as-is.
        return url.TrimEnd('/');
    }

    // A resolver that supplies no credential, so the vendor SDK never looks one up on its own.
    private static string? NoVendorCredential() => null;

    /// <summary>
    /// HTTP header names are case-insensitive, so headers are compared ordinally, ignoring case.
    /// </summary>
    private static bool SameHeader(string a, string b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    // endregion
}
