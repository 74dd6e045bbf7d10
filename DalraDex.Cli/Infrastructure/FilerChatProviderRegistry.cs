using IronHive.Agent.Providers;

namespace DalraDex.Cli.Infrastructure;

/// <summary>The configured chat providers by name (with their aliases), and the one used when none is named.</summary>
public sealed class FilerChatProviderRegistry(Dictionary<string, IChatClientProvider> providers, IChatClientProvider primary)
{
    /// <summary>
    /// Keys can include aliases, so one provider instance may appear under several names.
    /// </summary>
    public IReadOnlyDictionary<string, IChatClientProvider> Providers => providers;

    /// <summary>
    /// Used when a name is blank, even if that name is also among the keys.
    /// </summary>
    public IChatClientProvider Primary => primary;

    /// <summary>The provider named <paramref name="name"/>; the primary one for a blank name; null when none is.</summary>
    public IChatClientProvider? Resolve(string? name) =>
        string.IsNullOrWhiteSpace(name) ? primary : providers.GetValueOrDefault(name.Trim());
}
