namespace Talromex.Native;

/// <summary>Where the session lives between runs: opaque strings under a key, kept secret by the app.</summary>
public interface ITokenStore
{
    /// <summary>The value held under <paramref name="key"/>, or <see langword="null"/>.</summary>
    ValueTask<string?> GetAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>Holds <paramref name="value"/> under <paramref name="key"/>, replacing what was there.</summary>
    ValueTask SetAsync(string key, string value, CancellationToken cancellationToken = default);

    /// <summary>Forgets what is held under <paramref name="key"/>.</summary>
    ValueTask DeleteAsync(string key, CancellationToken cancellationToken = default);
}
