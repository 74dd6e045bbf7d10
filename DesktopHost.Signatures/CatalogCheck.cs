namespace DesktopHost.Signatures;

/// <summary>
/// The verdict of a catalog check, and — for catalogs that trust nothing —
/// why.
/// </summary>
/// <param name="Verdict">Whether the catalog vouches for every member.</param>
/// <param name="Signature">The catalog's own signature; set when <see cref="CatalogVerdict.CatalogNotTrusted"/>.</param>
/// <param name="File">The member that failed; set when <see cref="CatalogVerdict.MemberNotInCatalog"/> or <see cref="CatalogVerdict.MemberHashMismatch"/>.</param>
public sealed record CatalogCheck(
    CatalogVerdict Verdict,
    SignatureCheck? Signature = null,
    string? File = null)
{
    /// <summary>
    /// Redeclared with only a getter, so Verdict cannot be set by an initializer or a
    /// with-expression; Signature keeps its init accessor.
    /// </summary>
    public CatalogVerdict Verdict { get; } = Verdict;

    public string? File { get; } = File;

    /// <summary>Does the catalog vouch for every member?</summary>
    public bool IsTrusted => Verdict == CatalogVerdict.Verified;

    /// <summary>
    /// An untrusted catalog shows its own signature; any other verdict shows the failing member
    /// when one is set.
    /// </summary>
    public override string ToString() => Verdict switch
    {
        CatalogVerdict.CatalogNotTrusted => $"{Verdict} — {Signature}",
        _ when File is not null => $"{Verdict} — {File}",
        _ => $"{Verdict}",
    };
}
