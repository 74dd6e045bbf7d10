namespace DalraDex.Cli.Infrastructure;

/// <summary>The provider and model a session runs on when none is named, and the user's reply language.</summary>
public sealed record FilerProviderDefaults(string Provider, string? Model, string? PreferredLanguage);
