using System;
using FluxFeed.Interfaces;
using FluxIndex.Core.Domain.Models;

namespace DalraDex.Rag.Services;

/// <summary>
/// Search behavior settings. <see cref="FilerSearchService"/> snapshots this per search, so a new
/// instance takes effect without a restart.
/// </summary>
public sealed record FilerSearchOptions
{
    /// <summary>
    /// Per-call search timeout in seconds (bounds flaky embedder / stuck DB calls).</summary>
    public int SearchTimeoutSeconds { get; init; } = 30;

    /// <summary>
    /// Also run the query at a wider scope and pass the best hit OUTSIDE the current scope alongside
    /// the main results. This costs a second vector search per query; off gets the current scope only.</summary>
    public bool AboveScopeShadowQuery { get; init; } = true;

    /// <summary>Chunk candidates the shadow (wider-scope) query pulls before picking the best hit
    /// outside the scope.</summary>
    public int AboveScopeShadowTopK { get; init; } = 3;

    /// <summary>
    /// After vector retrieval, cross-encoder-rerank the fetched candidates ((query, chunk) pairs
    /// scored by the cross-encoder, TopK re-picked by that score). On by default.</summary>
    public bool RerankByDefault { get; init; } = true;

    /// <summary>The per-call fusion override both hybrid search paths pass to
    /// <c>SearchOptions.FusionOverride</c>; null = the connector's policy.</summary>
    public VaultSearchFusion? Fusion { get; init; }

    /// <summary>
    /// Maps a configured method name and vector weight onto the call-time retrieval override: a
    /// null/blank or "Default" method means the connector's policy (null override); a known method
    /// name yields the override. Invalid input fails loud — a typo must not silently search under
    /// the wrong method.
    /// </summary>
    public static VaultSearchFusion? FusionFrom(string? method, double? vectorWeight)
    {
        if (string.IsNullOrWhiteSpace(method) || method.Trim().Equals("Default", StringComparison.OrdinalIgnoreCase))
            return null;
        // Enum.TryParse also accepts numeric text such as "7" and yields that value even if no
        // member has it; IsDefined rejects such values so they fail here.
        if (!Enum.TryParse<FusionMethod>(method.Trim(), ignoreCase: true, out var parsed)
            || !Enum.IsDefined(parsed))
            throw new InvalidOperationException(
                $"FilerRag:Search:FusionMethod '{method}' is not a fusion method (Default, RRF, RelativeScoreFusion, …).");

        // A null weight matches neither bound and passes through; the bounds are inclusive, so 0
        // and 1 are accepted. The method is checked first, so a bad method is reported before a
        // bad weight.
        if (vectorWeight is < 0 or > 1)
            throw new InvalidOperationException(
                $"FilerRag:Search:FusionVectorWeight {vectorWeight} is outside 0..1.");

        // The weight stays null when not configured.
        return new VaultSearchFusion(parsed, vectorWeight);
    }
}
