using System.Text;

namespace DalraDex.Security;

/// <summary>
/// A shell command's shape: the command with each path operand replaced by <see cref="OperandMark"/>.
/// A standing allow is held on a shape, and a command is covered by it only when it has that shape
/// and every path it names sits inside the allowed folder. A command that chains,
/// pipes, redirects or substitutes has no shape.
/// </summary>
public static class CommandShapes
{
    /// <summary>What a path operand reads as in a shape.</summary>
    public const string OperandMark = "<path>";

    /// <summary>A parsed command.</summary>
    /// <param name="Shape">The tokens, single-spaced, operands replaced by <see cref="OperandMark"/>.</param>
    /// <param name="Operands">The path operands, unquoted, in order.</param>
    public sealed record Command(string Shape, IReadOnlyList<string> Operands);

    /// <summary>
    /// Matched on the raw text, so a mark inside quotes is refused too. Single characters also
    /// cover "&amp;&amp;", "||", "&gt;&gt;" and "2&gt;".
    /// </summary>
    private static readonly string[] ControlMarks = ["&", "|", ";", ">", "<", "`", "$(", "\n", "\r"];

    /// <summary>The shape of <paramref name="command"/>; <c>null</c> when it is empty or not one plain command.</summary>
    public static Command? Of(string? command)
    {
        if (string.IsNullOrWhiteSpace(command) || ControlMarks.Any(command.Contains))
            return null;

        var tokens = Tokenize(command);
        if (tokens is null || tokens.Count == 0)
            return null;

        var operands = new List<string>();
        // The program token is always kept literal, even when it looks like a path.
        var shape = new List<string>(tokens.Count) { tokens[0] };
        foreach (var token in tokens.Skip(1))
        {
            if (IsPathOperand(token))
            {
                operands.Add(token);
                shape.Add(OperandMark);
            }
            else
            {
                shape.Add(token);
            }
        }

        // Example: `cat  "./my notes.txt" -n` gives shape "cat <path> -n" and operands ["./my
        // notes.txt"]. Quotes and extra spacing do not change the shape.
        return new Command(string.Join(' ', shape), operands);
    }

    /// <summary>
    /// Whether <paramref name="target"/> has <paramref name="shape"/> and every path it names, resolved
    /// against <paramref name="root"/>, is inside <paramref name="root"/>.
    /// </summary>
    public static bool Covers(string shape, string target, string root)
    {
        if (Of(target) is not { } command || !string.Equals(command.Shape, shape, StringComparison.Ordinal))
            return false;

        var rootFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        foreach (var operand in command.Operands)
        {
            // Shell variables ($HOME, %USERPROFILE%) are refused: they expand to a path this check
            // never sees.
            if (operand.Contains('$') || operand.Contains('%'))
                return false;
            // After ~ and ~/ are expanded, a leading ~ remains only for forms like ~user. Those
            // are refused.
            if (ExpandHome(operand).StartsWith('~'))
                return false;
            string full;
            try
            {
                // Relative operands resolve against the allowed root rather than the current
                // directory, and ".." segments are folded here.
                full = Path.GetFullPath(ExpandHome(operand), rootFull);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                return false;
            }

            // A separator is appended so "/work-other" does not pass for root "/work". The
            // comparison ignores case.
            if (!full.Equals(rootFull, StringComparison.OrdinalIgnoreCase)
                && !full.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        return true;
    }

    /// <summary>A token names a path when it is not an option and has a separator, a leading dot or tilde, or an extension.</summary>
    private static bool IsPathOperand(string token)
        => !token.StartsWith('-')
           && (token.Contains('/') || token.Contains('\\') || token.StartsWith('.') || token.StartsWith('~')
               || Path.HasExtension(token));

    /// <summary>
    /// Only a bare ~ or ~ followed by a separator is expanded.
    /// </summary>
    private static string ExpandHome(string operand)
        => operand == "~" || operand.StartsWith("~/", StringComparison.Ordinal) || operand.StartsWith(@"~\", StringComparison.Ordinal)
            ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + operand[1..]
            : operand;

    /// <summary>Splits on whitespace outside quotes; <c>null</c> when a quote is left open.</summary>
    private static List<string>? Tokenize(string command)
    {
        var tokens = new List<string>();
        var current = new StringBuilder();
        var inToken = false;
        // '\0' means outside any quote.
        char quote = '\0';
        foreach (var c in command.Trim())
        {
            if (quote != '\0')
            {
                // No escapes: a quote ends at the next identical character, and the other quote
                // kind is literal inside it.
                if (c == quote)
                    quote = '\0';
                else
                    current.Append(c);
            }
            else if (c is '"' or '\'')
            {
                quote = c;
                // Set on the opening quote so that "" still yields an empty token.
                inToken = true;
            }
            else if (char.IsWhiteSpace(c))
            {
                if (inToken)
                {
                    tokens.Add(current.ToString());
                    current.Clear();
                    inToken = false;
                }
            }
            else
            {
                current.Append(c);
                inToken = true;
            }
        }

        // An unclosed quote makes the whole command unparsable, so Of returns null.
        if (quote != '\0')
            return null;
        if (inToken)
            tokens.Add(current.ToString());
        return tokens;
    }
}
