namespace DesktopHost.Signatures;

using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

/// <summary>
/// A publisher an installer may be signed by — matched against a
/// certificate's subject name.
/// </summary>
public sealed record Publisher(string CommonName, string? Organization = null)
{
    /// <summary>
    /// Does a certificate subject belong to this publisher? The common name
    /// reads from its <c>CN=</c> part; the organization from the matching
    /// <c>O=</c> part when — and only when — the publisher names one.
    /// </summary>
    /// <param name="subject">A distinguished name, as the certificate holds it.</param>
    public bool Matches(X500DistinguishedName subject)
    {
        ArgumentNullException.ThrowIfNull(subject);

        return Regex.IsMatch(subject.Name, @$"\bCN={Regex.Escape(CommonName)}\s*(?:,|$)") &&
               (Organization is null ||
                Regex.IsMatch(subject.Name, @$"(?:^|,)\s*O={Regex.Escape(Organization)}\s*(?:,|$)"));
    }
}
