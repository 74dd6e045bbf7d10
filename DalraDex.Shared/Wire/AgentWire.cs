namespace DalraDex.Wire;

/// <summary>
/// The string vocabulary an agent run shares with DalraDex.Host: the trust
/// ladder's action categories.
///
/// The agent process depends on no DalraDex.Host project, so these live in
/// DalraDex.Rag — the one library their two sides both already reference —
/// each once here instead of once on each side.
/// </summary>
public static class TrustActionCategories
{
    /// <summary>
    /// These strings are what the host's forwarded action lists hold and what the sandbox filters
    /// tools against, so changing a value breaks the match where renaming the constant would not.
    /// </summary>
    public const string Read = "read";
    public const string Notify = "notify";
    public const string Create = "create";
    public const string Modify = "modify";
    public const string Delete = "delete";
    public const string Execute = "execute";
    public const string External = "external";

    /// <summary>The ladder's action order.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        Read, Notify, Create, Modify, Delete, Execute, External
    ];
}

/// <summary>
/// The trust ladder as shared data.
///
/// The agent process honours the operator's trust setting WITHOUT the host:
/// the host forwards the resolved action lists on the spawn
/// (<see cref="AgentSpawnEnv.TrustAutoActions"/> /
/// <see cref="AgentSpawnEnv.TrustConfirmActions"/>), and the agent's own
/// sandbox filters its tools against them. Whatever tier the
/// host resolved is pass-through: the agent recomputes nothing it can read.
/// When the host sends NO action lists (an older host sending only the tier)
/// the agent falls back to this table, which carries exactly the lists
/// DalraDex.Host's AutonomyPolicy.cs declares — kept equal by
/// TrustTierTableParityTests, because the host declines to send an
/// empty-but-present confirm list and so cannot be the sole source of those
/// two tiers.
/// </summary>
/// <remarks>
/// <para>
/// Tiers are ordered least to most permissive and keep their canonical
/// tier-word ids. Their engine, <c>ActionPolicy.IsPermissive</c>, compares
/// the tier index of the granted level against the <c>cautious</c> tier
/// index and applies a blanket Allow whenever the granted tier is more
/// permissive than cautious. Preserving the ordered ladder plus the canonical
/// ids keeps that permissiveness claim equivalent to the engine the host asks.
/// </para>
/// <para>
/// An action a tier lists in neither of its two lists is denied: the host
/// policy engine denies it, and its model-facing failure reason carries the
/// three namings an agent keys off — <c>domain</c>, <c>category</c>, and
/// <c>capability:</c> — so the sandbox denies rather than allows an
/// unlisted capability.
/// </para>
/// </remarks>
public static class TrustTierTable
{
    /// <summary>The ladder entry an unresolvable level falls back to.</summary>
    public const string FallbackTierId = "productive";

    /// <summary>One tier's two action lists.</summary>
    /// <param name="Id">Tier word, as a set active_trust_level holds it.</param>
    /// <param name="AutoActions">Actions run without asking.</param>
    /// <param name="ConfirmActions">Actions that prompt for approval.</param>
    public sealed record Tier(string Id, string[] AutoActions, string[] ConfirmActions);

    /// <summary>The ladder, least to most permissive.</summary>
    public static readonly IReadOnlyList<Tier> Tiers =
    [
        new Tier("sandbox",
            [TrustActionCategories.Read, TrustActionCategories.Notify],
            []),
        new Tier("cautious",
            [TrustActionCategories.Read, TrustActionCategories.Notify],
            [TrustActionCategories.Create, TrustActionCategories.Modify,
             TrustActionCategories.Delete, TrustActionCategories.Execute,
             TrustActionCategories.External]),
        new Tier("standard",
            [TrustActionCategories.Read, TrustActionCategories.Notify,
             TrustActionCategories.Create],
            [TrustActionCategories.Modify, TrustActionCategories.Delete,
             TrustActionCategories.Execute, TrustActionCategories.External]),
        new Tier("productive",
            [TrustActionCategories.Read, TrustActionCategories.Notify,
             TrustActionCategories.Create, TrustActionCategories.Modify],
            [TrustActionCategories. Delete, TrustActionCategories.Execute,
             TrustActionCategories.External]),
        new Tier("trusted",
            [TrustActionCategories.Read, TrustActionCategories.Notify,
             TrustActionCategories.Create, TrustActionCategories.Modify,
             TrustActionCategories.Delete],
            [TrustActionCategories.Execute, TrustActionCategories.External]),
        new Tier("autonomous",
            [TrustActionCategories.Read, TrustActionCategories.Notify,
             TrustActionCategories.Create, TrustActionCategories.Modify,
             TrustActionCategories.Delete, TrustActionCategories.Execute],
            [TrustActionCategories.External]),
        new Tier("full-auto",
            [TrustActionCategories.Read, TrustActionCategories.Notify,
             TrustActionCategories.Create, TrustActionCategories.Modify,
             TrustActionCategories.Delete,
             TrustActionCategories.Execute, TrustActionCategories.External],
            [])
    ];

    // The host's profile-legacy ladder words, mapped onto the canonical
    // tier-word ladder.
    private static readonly Dictionary<string, string> Aliases =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["auto"] = "productive",
            ["none"] = "sandbox",
            ["readonly"] = "sandbox",
            ["read-only"] = "sandbox",
            ["safe"] = "cautious",
            ["file-operations"] = "trusted",
            ["permissive"] = "autonomous",
            ["all"] = "full-auto"
        };

    /// <summary>
    /// Static fields initialise in textual order, so this must stay below Tiers; ToDictionary
    /// throws at type load if two tier ids differ only in case.
    /// </summary>
    private static readonly Dictionary<string, Tier> ById =
        Tiers.ToDictionary(t => t.Id, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The tier a level resolves to: its own tier, its legacy alias's tier,
    /// or <see cref="FallbackTierId"/> — never the permissive end, so an
    /// unrecognised level does not unlock delete, execute or external actions.
    /// </summary>
    public static Tier Resolve(string? level)
    {
        // A null or blank level skips both lookups and gets the fallback tier.
        if (!string.IsNullOrWhiteSpace(level))
        {
            // An exact tier word is tried before the aliases, so a tier word always means itself.
            if (ById.TryGetValue(level, out var tier))
            {
                return tier;
            }

            // An alias whose target is not a tier id falls through to the fallback instead of
            // throwing.
            if (Aliases.TryGetValue(level, out var tierId) &&
                ById.TryGetValue(tierId, out var aliased))
            {
                return aliased;
            }
        }

        // This throws KeyNotFoundException if FallbackTierId stops naming a tier in Tiers.
        return ById[FallbackTierId];
    }

    /// <summary>
    /// Index of the resolved tier in the least-to-most-permissive ladder. The
    /// agent's sandbox compares this against the cautious tier's index to
    /// decide the blanket permissiveness Allow.
    /// </summary>
    public static int Rank(string? level)
    {
        // Resolve only returns objects held in Tiers, so an identity match is enough, e.g.
        // "cautious" gives 1 and "auto" or null give 3.
        var tier = Resolve(level);
        for (var i = 0; i < Tiers.Count; i++)
        {
            if (ReferenceEquals(Tiers[i], tier))
            {
                return i;
            }
        }

        // With seven tiers this is 7 / 2 = 3, the index of "productive", the same tier the
        // fallback resolves to.
        return Tiers.Count / 2;
    }
}
