namespace DalraDex.Cli.Infrastructure;

/// <summary>
/// The placeholder model names the settings use for "let the local route pick" ("auto", "gguf:auto"), and what
/// they mean for a provider: the local route resolves them to its own choice, a remote provider cannot run them.
/// </summary>
public static class FilerModelSentinel
{
    /// <summary>
    /// Compared after trimming and ignoring case, so " Auto " also counts as a placeholder.
    /// </summary>
    private static readonly string[] LocalAutoSentinels = ["auto", "gguf:auto", "local:auto"];

    /// <summary>Whether <paramref name="model"/> is the local route's "pick for me" placeholder.</summary>
    public static bool IsLocalAutoSentinel(string? model) =>
        model is not null && LocalAutoSentinels.Contains(model.Trim(), StringComparer.OrdinalIgnoreCase);

    /// <summary>Throws <see cref="FilerModelNotAvailableException"/> when a remote provider is asked for a local-only model.</summary>
    public static void Validate(string? provider, string? model)
    {
        // No provider, a local provider or a blank model is never rejected; the local route
        // resolves its own placeholders.
        if (provider is null || IsLocal(provider) || string.IsNullOrWhiteSpace(model))
            return;
        // Any "gguf:" model is refused on a remote provider, not only the placeholders.
        if (IsLocalAutoSentinel(model) || model.StartsWith("gguf:", StringComparison.OrdinalIgnoreCase))
            throw new FilerModelNotAvailableException(provider, model);
    }

    /// <summary>The model id to ask the provider for: null (the provider's configured model) for the placeholder.</summary>
    public static string? ResolveModel(string? provider, string? model) =>
        string.IsNullOrWhiteSpace(model) || IsLocalAutoSentinel(model) ? null : model;

    /// <summary>
    /// Both names the local route goes by; the check ignores case.
    /// </summary>
    private static bool IsLocal(string provider) =>
        provider.Equals("local", StringComparison.OrdinalIgnoreCase) || provider.Equals("lmsupply", StringComparison.OrdinalIgnoreCase);
}
