namespace MelnoTro.Providers.Declarations;

/// <summary>
/// Per-model overrides within a provider. All fields optional; fill only what differs from
/// the provider defaults.
/// </summary>
public sealed record ModelDeclaration
{
    /// <summary>
    /// Protocol this model speaks. Required when the provider serves models over multiple protocols.
    /// </summary>
    public WireFormat? Wire { get; init; }

    /// <summary>
    /// General endpoint override (e.g. Anthropic-protocol on a DeepSeek/Z.AI derivative provider).
    /// </summary>
    public string? BaseUrl { get; init; }

    /// <summary>
    /// Null means this model sets no server settings of its own.
    /// </summary>
    public ServerSettings? Settings { get; init; }
}
