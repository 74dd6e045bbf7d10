// A small replacement of the FluxIndex package, which no registry here serves: only the members Filer calls.
namespace FluxIndex.Core.Domain.Models;

/// <summary>How hybrid search merges its keyword and vector lists.</summary>
public enum FusionMethod
{
    /// <summary>Reciprocal rank fusion: each list adds weight / (60 + rank).</summary>
    RRF,

    /// <summary>Each list's scores scaled to 0..1, then a weighted sum.</summary>
    RelativeScoreFusion,
}
