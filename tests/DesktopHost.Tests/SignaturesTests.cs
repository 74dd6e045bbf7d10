/*
 * Checks how a publisher is matched against a certificate's distinguished name, and which catalog
 * verdict counts as trusted.
 */
using System.Security.Cryptography.X509Certificates;
using DesktopHost.Signatures;

namespace DesktopHost.Tests;

public sealed class SignaturesTests
{
    /// <summary>
    /// A publisher named by organization plus a country and a serial number; each of these named
    /// parts must match.
    /// </summary>
    private static readonly Publisher Evlato = new("EVLATO INC.") { Country = "KR", SerialNumber = "110111-5975234" };

    [Fact]
    public void Publisher_matches_a_distinguished_name_by_organization_and_the_parts_it_names()
    {
        // A match needs the exact organization and each part the publisher names: another country,
        // a longer organization or no O part each fails, while an extra L part is ignored.
        Assert.True(Evlato.Matches(new X500DistinguishedName(
            "CN=EVLATO INC., O=EVLATO INC., L=Seoul, C=KR, SERIALNUMBER=110111-5975234")));
        Assert.False(Evlato.Matches(new X500DistinguishedName(
            "CN=EVLATO INC., O=EVLATO INC., C=US, SERIALNUMBER=110111-5975234")));
        Assert.False(Evlato.Matches(new X500DistinguishedName(
            "CN=EVLATO INC., O=EVLATO INC. Ltd, C=KR, SERIALNUMBER=110111-5975234")));
        Assert.False(Evlato.Matches(new X500DistinguishedName("CN=EVLATO INC., C=KR, SERIALNUMBER=110111-5975234")));

        // When a common name is set, CN must match as well as O.
        var named = new Publisher("OpenJS Foundation") { CommonName = "OpenJS Foundation" };
        Assert.True(named.Matches(new X500DistinguishedName("CN=OpenJS Foundation, O=OpenJS Foundation, C=US")));
        Assert.False(named.Matches(new X500DistinguishedName("CN=Someone Else, O=OpenJS Foundation, C=US")));
    }

    [Fact]
    public void Only_a_verified_catalog_is_trusted()
    {
        // Only Verified is trusted; ToString joins the verdict and the file with a dash.
        Assert.True(new CatalogCheck(CatalogVerdict.Verified).IsTrusted);
        Assert.False(new CatalogCheck(CatalogVerdict.NotValidated).IsTrusted);
        Assert.Equal("MemberHashMismatch — app.dll", new CatalogCheck(CatalogVerdict.MemberHashMismatch, File: "app.dll").ToString());
    }
}
