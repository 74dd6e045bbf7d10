namespace DesktopHost.Signatures;

using System.Text.RegularExpressions;

/// <summary>
/// An Apple developer team, named by its ten-character identifier.
/// </summary>
public sealed partial record AppleTeam
{
    /// <param name="teamIdentifier">The ten upper-case letters and digits.</param>
    public AppleTeam(string teamIdentifier)
    {
        // IsMatch throws on null, so null is rejected here with the parameter name instead.
        ArgumentNullException.ThrowIfNull(teamIdentifier);

        // The pattern is anchored at both ends, so lower case, nine or eleven characters, and
        // padding all fail.
        if (!TeamIdentifierPattern().IsMatch(teamIdentifier))
        {
            throw new ArgumentException(
                "A team identifier is ten upper-case letters and digits.",
                nameof(teamIdentifier));
        }

        TeamIdentifier = teamIdentifier;
    }

    public string TeamIdentifier { get; }

    [GeneratedRegex("^[A-Z0-9]{10}$")]
    private static partial Regex TeamIdentifierPattern();
}
