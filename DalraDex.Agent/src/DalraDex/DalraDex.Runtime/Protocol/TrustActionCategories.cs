namespace DalraDex.Wire;

/// <summary>
/// Canonical action-category taxonomy for the trust system. Categories are
/// what a trust grant is scoped to and what an action's category is checked
/// against. Single-sourced here so the set cannot drift.
/// </summary>
public static class TrustActionCategories
{
    /// <summary>Read-only access to a resource.</summary>
    public const string Read = "read";

    /// <summary>Send a notification.</summary>
    public const string Notify = "notify";

    /// <summary>Create a new filesystem entry.</summary>
    public const string Create = "create";

    /// <summary>Modify an existing resource.</summary>
    public const string Modify = "modify";

    /// <summary>Delete a filesystem entry.</summary>
    public const string Delete = "delete";

    /// <summary>Execute code or a process.</summary>
    public const string Execute = "execute";

    /// <summary>Reach outside the machine (network, external API).</summary>
    public const string External = "external";

    /// <summary>Every valid category, in stable order.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        Read,
        Notify,
        Create,
        Modify,
        Delete,
        Execute,
        External,
    ];
}
