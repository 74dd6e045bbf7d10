namespace DalraDex.Cli.Infrastructure;

/// <summary>The model a session asked for is not one its provider can run; the message says so in the user's terms.</summary>
public sealed class FilerModelNotAvailableException(string provider, string model)
    : Exception($"The model '{model}' is not available on '{provider}'. Choose another model in Settings.")
{
    /// <summary>
    /// Kept apart from the message so callers can use the names without parsing text.
    /// </summary>
    public string Provider { get; } = provider;

    public string Model { get; } = model;
}
