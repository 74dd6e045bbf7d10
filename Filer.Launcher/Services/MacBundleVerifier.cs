using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using DesktopHost.Signatures;
using Microsoft.Extensions.Logging;

namespace Filer.Launcher.Services;

/// <summary>
/// Verifies the staged bundle against the same identity as the installed one: the check demands a notarized
/// Developer ID signature from the team that signed the installed bundle.
///
/// <para><b>Fails closed.</b> A missing team line, a check that will not run, and a signature that is refused all
/// come back as a <see cref="IBundleVerifier.Verify"/> string.</para>
/// </summary>
public sealed partial class MacBundleVerifier : IBundleVerifier
{
    /// <summary>The installed bundle; the identity it is compared against is its own.</summary>
    private readonly string _bundle;
    /// <summary>Verification outcomes are recorded here.</summary>
    private readonly ILogger _logger;
    /// <summary>The codesign tool, by absolute path.</summary>
    private const string Codesign = "/usr/bin/codesign";

    /// <summary>
    /// Reads an installed bundle's team identifier, so a test supplies one instead of needing a signed copy on disk.
    /// </summary>
    private readonly Func<string, string?> _teamOf;
    /// <summary>
    /// Verifies a bundle against the given teams, so a test supplies the verdict instead of needing a signed bundle.
    /// </summary>
    private readonly Func<string, IReadOnlyCollection<AppleTeam>, bool, SignatureCheck> _verify;

    public MacBundleVerifier(string installedBundle, ILogger logger,
        Func<string, string?>? teamOf = null,
        Func<string, IReadOnlyCollection<AppleTeam>, bool, SignatureCheck>? verify = null)
    {
        _bundle = installedBundle;
        _logger = logger;
        _teamOf = teamOf ?? ReadTeam;
        // The default checks the real signature. The third argument is the notarization demand.
        _verify = verify ?? (static (path, teams, notarized) => MacCodeSignature.Verify(path, teams, notarized));
    }

    /// <summary>
    /// Checks <paramref name="bundlePath"/> for a notarized Developer ID signature from the installed bundle's team.
    /// </summary>
    /// <returns>Null when the bundle is trusted; otherwise why it was refused.</returns>
    public string? Verify(string bundlePath)
    {
        // The team trusted is the one that signed the installed bundle.
        string? team = _teamOf(_bundle);
        AppleTeam publisher;
        try
        {
            // An empty team and one the AppleTeam constructor rejects with ArgumentException end
            // in the same refusal.
            if (string.IsNullOrEmpty(team)) throw new ArgumentException("no team");
            publisher = new AppleTeam(team);
        }
        catch (ArgumentException)
        {
            _logger.LogWarning("Bundle signature: the installed bundle {Bundle} carries no Developer ID team, so an update cannot be checked", _bundle);
            return "the installed bundle carries no Developer ID team (it was not signed for distribution), so a downloaded bundle cannot be checked against it";
        }

        // The check itself runs a subprocess and might not be able to start one at all.
        SignatureCheck check;
        try
        {
            // true demands notarization as well as a Developer ID signature from the installed
            // bundle's team.
            check = _verify(bundlePath, [publisher], true);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or Win32Exception)
        {
            // Only these three exception types become a refusal. Any other exception propagates to
            // the caller.
            _logger.LogWarning(ex, "Bundle signature: the check of {Bundle} could not run", bundlePath);
            return "the signature check could not run: " + ex.Message;
        }

        // Only a trusted check yields null. Every other verdict is returned as a refusal string.
        if (check.IsTrusted)
        {
            _logger.LogInformation("Bundle signature: {Bundle} — {Check} (team {Team})", bundlePath, check, publisher.TeamIdentifier);
            return null;
        }

        _logger.LogWarning("Bundle signature: {Bundle} refused — {Check} (expected team {Team})",
            bundlePath, check, publisher.TeamIdentifier);
        return $"the downloaded bundle's signature was refused: {check.Verdict} (expected a notarized Developer ID signature from team {publisher.TeamIdentifier})";
    }

    /// <summary>Pulls the team identifier out of <c>codesign -d --verbose=4</c> output; null when there is no such line.</summary>
    internal static string? TeamFrom(string description)
    {
        // The multiline pattern needs a whole line of exactly ten uppercase letters or digits, so
        // "TeamIdentifier=not set" gives null.
        Match match = TeamLine().Match(description);
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>Matches a <c>TeamIdentifier=XXXXXXXXXX</c> line from codesign verbose output.</summary>
    /// <returns>The generated regex instance.</returns>
    [GeneratedRegex(@"^TeamIdentifier=([A-Z0-9]{10})[ \t]*\r?$", RegexOptions.Multiline)]
    private static partial Regex TeamLine();

    /// <summary>
    /// Runs codesign and
    /// returns its team identifier, or null when there is no team line.
    /// </summary>
    /// <param name="bundle">Path to the signed <c>.app</c> (or other bundle) whose team identity codesign reports.</param>
    /// <returns>The 10-character team identifier, or null when the bundle has no team line.</returns>
    private static string? ReadTeam(string bundle)
    {
        // Invoked by absolute path, so no PATH lookup chooses the tool.
        ProcessStartInfo start = new(Codesign)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        // "--" ends the options, so a bundle path starting with '-' is not read as one.
        foreach (string argument in new[] { "-dv", "--verbose=4", "--", bundle })
            start.ArgumentList.Add(argument);

        using Process codesign = Process.Start(start) ?? throw new InvalidOperationException("codesign did not start");
        // codesign -d writes its description to standard error, which is why both streams are read
        // and later joined.
        var describing = codesign.StandardError.ReadToEndAsync();
        var output = codesign.StandardOutput.ReadToEndAsync();
        // The wait is bounded by ToolTimeout (30 seconds). A hung codesign yields null, which
        // Verify turns into a refusal.
        if (!codesign.WaitForExit(ToolTimeout))
        {
            // Kill throws InvalidOperationException when the process has already exited, and that
            // race is ignored.
            try { codesign.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            return null;
        }

        // A non-zero exit gives null. Otherwise the streams are joined with a newline, so a team
        // line in either one is found.
        return codesign.ExitCode == 0 ? TeamFrom(describing.GetAwaiter().GetResult() + "\n" + output.GetAwaiter().GetResult()) : null;
    }

    /// <summary>How long codesign may run before it is killed.</summary>
    private static readonly TimeSpan ToolTimeout = TimeSpan.FromSeconds(30);
}
