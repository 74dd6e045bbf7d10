using System.Text.RegularExpressions;

namespace DalraDex.Agent.Server;

// A directory change has nothing to carry over into the next call: every `ExecuteCommand`
// starts in a fresh shell, so `cd /d "D:\x"` alone exits at once and nothing has then
// changed where the command that follows will run. These sentences steer the agent to pass
// the folder as the working directory instead.
internal static partial class DirectoryChangeSteering
{
    /// <summary>
    /// A target is a double-quoted or single-quoted string, or an unquoted run that stops at
    /// whitespace and shell operators, so `cd x &amp;&amp; y` captures only `x`.
    /// </summary>
    private const string Target = "(\"[^\"]+\"|'[^']+'|[^\\s\"'&|;<>()`$]+)";

    [GeneratedRegex(
        "^\\s*(?:cd|chdir|pushd|set-location)(?:\\s+/d)?\\s+" + Target + "\\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Bare();

    [GeneratedRegex(
        "^\\s*(?:cd|chdir|pushd|set-location)(?:\\s+/d)?\\s+" + Target + "\\s*(?:&&|;|&|\\|\\|)\\s*(?<rest>\\S.*)$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant)]
    private static partial Regex Leading();

    internal static string? Sentence(string command)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return null;
        }

        // Bare is tried first. It matches only when nothing follows the target, so any chained
        // command falls through to Leading.
        var bare = Bare().Match(command);
        if (bare.Success)
        {
            return "A directory change does not carry over: each ExecuteCommand call starts in a fresh shell, so 'cd "
                + Unquote(bare.Groups[1].Value)
                + "' alone does nothing. To run something in that folder, pass it as workingDirectory and send only the command to run.";
        }

        var leading = Leading().Match(command);
        if (leading.Success)
        {
            return "Do not begin a command with a directory change. Pass "
                + Unquote(leading.Groups[1].Value)
                + " as workingDirectory and send only: "
                + leading.Groups["rest"].Value.Trim();
        }

        return null;
    }

    /// <summary>
    /// Strips one pair of matching quotes: `"D:\x"` becomes `D:\x`, while `"x'` stays as written.
    /// </summary>
    private static string Unquote(string target)
        => target.Length >= 2 && (target[0] is '"' or '\'') && target[^1] == target[0]
            ? target[1..^1]
            : target;
}
