namespace DesktopHost.Signatures;

using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

/// <summary>
/// A publisher an installer may be signed by — matched against a
/// certificate's subject name, by its organization.
/// </summary>
public sealed record Publisher(string Organization)
{
    /// <summary>The certificate's <c>CN=</c>, checked when set.</summary>
    public string? CommonName { get; init; }

    /// <summary>The certificate's <c>C=</c>, checked when set.</summary>
    public string? Country { get; init; }

    /// <summary>The certificate's <c>SERIALNUMBER=</c> (the registration number), checked when set.</summary>
    public string? SerialNumber { get; init; }

    /// <summary>
    /// Does a certificate subject belong to this publisher? The organization
    /// reads from its <c>O=</c> part; the common name, country and serial
    /// number from their parts when — and only when — the publisher names them.
    /// </summary>
    /// <param name="subject">A distinguished name, as the certificate holds it.</param>
    public bool Matches(X500DistinguishedName subject)
    {
        ArgumentNullException.ThrowIfNull(subject);

        // The organization is always required; the other parts are checked only when the publisher
        // sets them.
        return Has(subject.Name, "O", Organization) &&
               (CommonName is null || Has(subject.Name, "CN", CommonName)) &&
               (Country is null || Has(subject.Name, "C", Country)) &&
               (SerialNumber is null || Has(subject.Name, "SERIALNUMBER", SerialNumber));
    }

    /// <summary>
    /// The key must start the name or follow a comma, and the value must fill the whole part,
    /// either bare or quoted with inner quotes doubled. For example, O="A, Inc." matches
    /// Organization "A, Inc.". Matching is case-sensitive.
    /// </summary>
    private static bool Has(string name, string key, string value) =>
        Regex.IsMatch(name, @$"(?:^|,)\s*{key}=(?:{Regex.Escape(value)}|""{Regex.Escape(value.Replace("\"", "\"\""))}"")\s*(?:,|$)");
}
