namespace DesktopHost.Signatures;

/// <summary>
/// Only Verified counts as trusted. When a member fails and the catalog signature is also bad, the
/// member verdict is the one reported.
/// </summary>
public enum CatalogVerdict
{
    /// <summary>Every member is listed, verbatim where the type is verbatim, and the catalog itself is trusted.</summary>
    Verified,

    /// <summary>A member is not in the catalog at all.</summary>
    MemberNotInCatalog,

    /// <summary>A member is listed under a different hash than the one it has.</summary>
    MemberHashMismatch,

    /// <summary>Everything matches but nothing is vouched for.</summary>
    CatalogNotTrusted,

    /// <summary>No catalog was there to check, so nothing is vouched for.</summary>
    NotValidated,
}
