/*
 * Checks a macOS bundle by running codesign and spctl as child processes and reading their exit
 * codes and text output. Verify first requires codesign's strict deep verification to pass, then
 * reads the team identifier from codesign's description and matches it against the expected teams,
 * and only then, when notarization is required, asks spctl for an execute assessment. Each step
 * returns early with its own verdict, so a later check runs only after the earlier ones passed.
 */
namespace DesktopHost.Signatures;

using System.Diagnostics;
using System.Text.RegularExpressions;

/// <summary>
/// macOS code signatures, checked with <c>codesign</c> and, for notarization,
/// <c>spctl</c>.
/// </summary>
public static partial class MacCodeSignature
{
    /// <summary>
    /// Check a bundle's signature, the team behind it and, when asked, that
    /// Gatekeeper accepts it as notarized.
    /// </summary>
    /// <param name="path">The <c>.app</c> bundle.</param>
    /// <param name="expected">Teams the bundle may be signed by; at least one.</param>
    /// <param name="requireNotarized">Whether the bundle must also be notarized.</param>
    public static SignatureCheck Verify(string path, IReadOnlyCollection<AppleTeam> expected, bool requireNotarized)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentNullException.ThrowIfNull(expected);

        if (expected.Count == 0)
        {
            throw new ArgumentException("Name at least one expected team.", nameof(expected));
        }

        string full = Path.GetFullPath(path);
        if (!Directory.Exists(full) && !File.Exists(full))
        {
            throw new FileNotFoundException("No bundle to check.", full);
        }

        // A nonzero exit is reported as NotSigned only when the output says the bundle is not
        // signed at all; every other failure is Invalid with codesign's exit code kept.
        var (verified, verifyOutput) = Run("/usr/bin/codesign", "--verify", "--deep", "--strict", full);
        if (verified != 0)
        {
            return new SignatureCheck(
                verifyOutput.Contains("not signed at all", StringComparison.Ordinal)
                    ? SignatureVerdict.NotSigned
                    : SignatureVerdict.Invalid,
                StatusCode: verified);
        }

        var (_, description) = Run("/usr/bin/codesign", "-d", "--verbose=4", full);
        Match team = TeamLine().Match(description);
        // Subject stays null when no team line is found, and the check then fails as an unexpected
        // publisher.
        string? subject = team.Success ? "TeamIdentifier=" + team.Groups[1].Value : null;
        // Team identifiers are compared exactly, with case.
        if (!team.Success || !expected.Any(t => t.TeamIdentifier == team.Groups[1].Value))
        {
            return new SignatureCheck(SignatureVerdict.UnexpectedPublisher, subject, 0);
        }

        if (requireNotarized)
        {
            var (assessed, assessment) = Run("/usr/sbin/spctl", "--assess", "-vv", "--type", "execute", full);
            if (assessed != 0 || !assessment.Contains("Notarized", StringComparison.Ordinal))
            {
                // A zero exit without Notarized in the output is still a failure, so the status
                // code is forced to 1 to keep it nonzero.
                return new SignatureCheck(SignatureVerdict.Invalid, subject, assessed == 0 ? 1 : assessed);
            }
        }

        return new SignatureCheck(SignatureVerdict.Trusted, subject, 0);
    }

    private static (int ExitCode, string Output) Run(string fileName, params string[] arguments)
    {
        var start = new ProcessStartInfo(fileName)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        foreach (string argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }

        using Process process = Process.Start(start)
            ?? throw new InvalidOperationException($"{fileName} could not be started.");
        // Stderr is drained on a task while stdout is read here, so neither pipe can fill and
        // stall the tool; the returned text is stdout followed by stderr, so callers search both.
        Task<string> error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }

    /// <summary>
    /// Matches only a whole line of exactly ten uppercase letters or digits after TeamIdentifier=,
    /// allowing trailing whitespace.
    /// </summary>
    [GeneratedRegex(@"^TeamIdentifier=([A-Z0-9]{10})\s*$", RegexOptions.Multiline)]
    private static partial Regex TeamLine();
}
