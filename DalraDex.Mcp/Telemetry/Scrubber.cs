using System.Text.RegularExpressions;
namespace DalraDex.Mcp.Telemetry;

/// <summary>
/// Redacts telemetry values: path-shaped tokens collapse to a root class, a {PATH} placeholder and the extension,
/// and the home folder, host name and account name are replaced by {HOME}, {HOST} and {USER}.
/// </summary>
public sealed partial class TelemetryScrubber
{
    public TelemetryScrubber(string home, string user, string host)
    {
        _home = home;
        _hostRe = WordPattern(host);
        _userRe = WordPattern(user);
        // Literal, case-insensitive match on the home text as given, with no word boundary.
        _homeRe = string.IsNullOrEmpty(_home) ? null : new Regex(Regex.Escape(_home), RegexOptions.IgnoreCase);
    }

    public static TelemetryScrubber ForThisMachine() =>
        new(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Environment.UserName, Environment.MachineName);

    // ===== The token alphabet: a path starts with an optional file:/// prefix and then a drive, a UNC prefix or a
    // /Users or /home root. =====
    private const string Start = @"(?:file:///)?(?:[A-Za-z]:[\\/]|\\\\(?=[^\\\s])|/(?:Users|home)/)";
    /// <summary>
    /// This repeats the Start alternation; keep all three token patterns in step with it. \1
    /// requires the closing quote to match the opening one, and a token never spans a line break.
    /// </summary>
    [GeneratedRegex("(['\"])((?:file:///)?(?:[A-Za-z]:[\\\\/]|\\\\\\\\(?=[^\\\\\\s])|/(?:Users|home)/)[^'\"\\r\\n]*)\\1")]
    private static partial Regex QuotedRe();
    [GeneratedRegex(@"\(((?:file:///)?(?:[A-Za-z]:[\\/]|\\\\(?=[^\\\s])|/(?:Users|home)/)[^()\r\n]*)\)")]
    private static partial Regex ParensRe();
    /// <summary>
    /// The lookbehind stops a match from starting inside a word or right after '{'. A space
    /// continues the token only when the next word contains a separator: "C:\Program Files\x.exe"
    /// is taken whole, but "C:\a.txt and more" stops at "a.txt".
    /// </summary>
    [GeneratedRegex(@"(?<![A-Za-z0-9_{])(?:file:///)?(?:[A-Za-z]:[\\/]|\\\\(?=[^\\\s])|/(?:Users|home)/)[^\s'""()<>|]*(?: [^\s'""()<>|\\/]+[\\/][^\s'""()<>|]*)*")]
    private static partial Regex BareRe();
    /// <summary>
    /// Keeps a code file's name plus ":line:col". For example, "C:\src\main.ts:12:5" becomes
    /// "main.ts:12:5".
    /// </summary>
    [GeneratedRegex(@"[\\/]([^\\/]+\.(?:js|cjs|mjs|ts|tsx|cs|node|dll|exe))((?::[0-9]+){1,2}|:line)?\z", RegexOptions.IgnoreCase)]
    private static partial Regex CodeFrameRe();
    /// <summary>
    /// Takes only the last extension of 1 to 6 characters: "a.tar.gz" gives ".gz", and
    /// "x.backup1234" gives none.
    /// </summary>
    [GeneratedRegex(@"\.([A-Za-z0-9]{1,6})\z")]
    private static partial Regex ExtensionRe();
    /// <summary>
    /// Unanchored and backslash-only, so it catches a D:\Users\bob left anywhere in the text after
    /// path scrubbing.
    /// </summary>
    [GeneratedRegex(@"[A-Z]:\\Users\\[^\\]+", RegexOptions.IgnoreCase)]
    private static partial Regex UsersHomeRe();
    [GeneratedRegex(@"\A[A-Za-z]:\\Users\\[^\\]+", RegexOptions.IgnoreCase)]
    private static partial Regex UsersRootRe();
    [GeneratedRegex(@"\A[A-Za-z]:\\")]
    private static partial Regex DriveRe();
    /// <summary>
    /// A lone "C:" or "C:\" has nothing to hide, so it is left as is.
    /// </summary>
    [GeneratedRegex(@"\A[A-Za-z]:\\?\z")]
    private static partial Regex BareDriveRe();
    private string _home;
    private readonly Regex? _hostRe;
    private readonly Regex? _userRe;
    private readonly Regex? _homeRe;

    /// <summary>
    /// Scrub a string value. Path tokens reduce to a STRUCTURED form - the root class, a placeholder and the
    /// extension;
    /// the home folder, hostname and account name go through whole-word replacement after it.
    /// </summary>
    public string Scrub(string value)
    {
        // Unlike ScrubPaths, a null value comes back as "".
        if (string.IsNullOrEmpty(value)) return value ?? "";
        // Paths are reduced first, so a home folder inside a path becomes a root class before the
        // literal replacements below run on what remains.
        var path = ScrubPaths(value, _home);
        // A Users\<user> prefix that the home folder did not match still carries an account name, so collapse it too.
        path = UsersHomeRe().Replace(path, "{HOME}");
        if (_homeRe != null) path = _homeRe.Replace(path, "{HOME}");
        if (_hostRe != null) path = _hostRe.Replace(path, "{HOST}");
        if (_userRe != null) path = _userRe.Replace(path, "{USER}");
        return path;
    }

    /// <summary>
    /// Scrub every path-shaped token in a string, KEEPING a root class and the extension.
    /// </summary>
    public static string ScrubPaths(string value, string homeDir)
    {
        if (string.IsNullOrEmpty(value)) return value;
        // A QUOTED token is scrubbed between its quotes, spaces and all.
        var scrubbed = QuotedRe().Replace(value, m => m.Groups[1].Value + ScrubOne(m.Groups[2].Value, homeDir, mayBeFrame: false) + m.Groups[1].Value);
        // A PARENTHESIZED path (as inside a stack-trace frame) is scrubbed from the open paren to the FIRST closing paren.
        scrubbed = ParensRe().Replace(scrubbed, m => "(" + ScrubOne(m.Groups[1].Value, homeDir, mayBeFrame: true) + ")");
        return BareRe().Replace(scrubbed, m => ScrubOne(m.Value, homeDir, mayBeFrame: true));
    }

    /// <summary>
    /// A case-insensitive whole-word matcher for a user or host name, bounded by ASCII letters and digits. Names
    /// shorter than three characters get no matcher.
    /// </summary>
    private static Regex? WordPattern(string value) =>
        !string.IsNullOrEmpty(value) && value.Length >= 3
            ? new Regex("(?<![A-Za-z0-9])" + Regex.Escape(value) + "(?![A-Za-z0-9])", RegexOptions.IgnoreCase)
            : null;

    private static string Normalize(string path)
    {
        var fix = path.StartsWith("file:///", StringComparison.OrdinalIgnoreCase) ? path[8..] : path;
        return fix.Replace('/', '\\');
    }

    private static bool IsUnder(string path, string root)
    {
        if (string.IsNullOrEmpty(root)) return false;
        var value = Normalize(path).ToLowerInvariant();
        var prefix = Normalize(root).ToLowerInvariant().TrimEnd('\\');
        // The prefix must end at a separator: root "C:\Users\ann" matches "C:\Users\ann\x" and the
        // root itself, but not "C:\Users\anna".
        return value == prefix || value.StartsWith(prefix + "\\", StringComparison.Ordinal);
    }

    private static string RootClass(string path, string homeDir)
    {
        var value = Normalize(path);
        // Home is tested before the generic Users rule. "/home/..." normalizes to "\home\..." and
        // falls through to "/".
        if (!string.IsNullOrEmpty(homeDir) && IsUnder(value, homeDir)) return @"{HOME}\";
        if (UsersRootRe().IsMatch(value)) return @"{HOME}\";
        if (DriveRe().IsMatch(value)) return value[..3];
        if (value.StartsWith(@"\\", StringComparison.Ordinal)) return @"\\";
        return "/";
    }

    private static string ScrubOne(string token, string homeDir, bool mayBeFrame)
    {
        var path = Normalize(token);
        // Text that already holds {PATH} was produced by an earlier pass. Returning it unchanged
        // stops the parenthesized and bare passes from scrubbing it a second time.
        if (path.Contains("{PATH}", StringComparison.Ordinal)) return token;
        if (BareDriveRe().IsMatch(path)) return token;
        // Tokens under <home>\.filer come back verbatim, so only Scrub's later replacements touch
        // them.
        if (!string.IsNullOrEmpty(homeDir) && IsUnder(path, homeDir + "\\.filer")) return token;
        if (mayBeFrame)
        {
            var frame = CodeFrameRe().Match(path);
            // A frame keeps no root class at all: "(C:\src\app.js:10:2)" becomes "(app.js:10:2)".
            if (frame is { Success: true }) return frame.Groups[1].Value + frame.Groups[2].Value;
        }
        // A trailing separator is dropped, so "C:\dir\" takes "dir" as its basename.
        var end = path.EndsWith(@"\", StringComparison.Ordinal) ? path.TrimEnd('\\') : path;
        var separator = end.LastIndexOf('\\');
        var basename = separator == -1 ? end : end[(separator + 1)..];
        var ext = ExtensionRe().Match(basename);
        return RootClass(path, homeDir) + "{PATH}" + (ext.Success ? "." + ext.Groups[1].Value : "");
    }
}
