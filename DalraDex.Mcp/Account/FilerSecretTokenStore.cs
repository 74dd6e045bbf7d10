using Talromex.Native;
using DalraDex.Secrets;

namespace DalraDex.Mcp.Account;

/// <summary>
/// Holds the account session in the operator's secret store, under its own section.
/// </summary>
public sealed class FilerSecretTokenStore : ITokenStore
{
    /// <summary>The secret-store file the session is held in.</summary>
    public const string FileName = "account.dat";

    /// <summary>The section the session's values are held under.</summary>
    public const string Section = "account";

    /// <summary>
    /// Every call below passes Section, so all keys here live under that one section.
    /// </summary>
    private readonly FilerSecretStore _store;

    /// <summary>Creates the store over the operator's secret store.</summary>
    public FilerSecretTokenStore(FilerSecretStore store)
    {
        _store = store;
    }

    /// <inheritdoc />
    public ValueTask<string?> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        // Completes synchronously on the caller's thread; the cancellation token is never
        // observed.
        return ValueTask.FromResult(_store.GetSecret(Section, key));
    }

    /// <inheritdoc />
    public ValueTask SetAsync(string key, string value, CancellationToken cancellationToken = default)
    {
        // The write happens before the completed task is returned, so it is done once awaited.
        _store.SetSecret(Section, key, value);
        return ValueTask.CompletedTask;
    }

    /// <inheritdoc />
    public ValueTask DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        _store.RemoveSecret(Section, key);
        return ValueTask.CompletedTask;
    }
}
