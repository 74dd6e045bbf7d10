namespace DesktopHost.Processes;

/// <summary>
/// What the supervisor starts. Configuration comes here and only here:
/// there is no implicit inheritance of the host's arguments or environment,
/// because an exe path must never be able to read "the supervisor's own
/// arguments" and confuse itself with them.
/// </summary>
public sealed record SupervisedCommand(
    string FileName,
    IReadOnlyList<string> Arguments,
    IReadOnlyDictionary<string, string> Environment,
    string? WorkingDirectory = null)
{
    /// <summary>
    /// The Windows process machinery's own variables, which the OS reads
    /// without help from the caller and which a child can neither find nor
    /// run without. A child model that needs any other variable declares it
    /// in <see cref="SupervisedCommand.Environment" />.
    ///
    /// Deliberately absent: variables that can carry credentials or other
    /// secrets, such as <c>HTTP_PROXY</c> or <c>SSLKEYLOGFILE</c>.
    /// </summary>
    public static IReadOnlyList<string> SafeEnvironmentVariables { get; } =
    [
        "PATH",
        "PATHEXT",
        "SYSTEMROOT",
        "SYSTEMDRIVE",
        "WINDIR",
        "COMSPEC",
        "USERPROFILE",
        "HOMEDRIVE",
        "HOMEPATH",
        "HOME",
        "TEMP",
        "TMP",
        "TMPDIR",
        "PROGRAMFILES",
        "PROGRAMFILES(X86)",
        "PROGRAMDATA",
        "APPDATA",
        "LOCALAPPDATA",
        "LANG",
        "LC_ALL",
        "DOTNET_ROOT",
        "DOTNET_ROOT_X64",
        "DOTNET_ROOT_ARM64",
        "DOTNET_HOST_PATH",
    ];

    /// <summary>
    /// An environment block holding the <see cref="SafeEnvironmentVariables" />
    /// that are set, and nothing else. The caller's own variables are not
    /// copied: a supervisor started from a shell must not hand that shell's
    /// secrets to its child.
    /// </summary>
    public static Dictionary<string, string> SafeEnvironment()
    {
        // Case-insensitive like Windows variable names, so "Path" and "PATH" can never become two
        // entries in the child's block.
        var environment = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Variables that are unset here are left out of the block rather than passed as empty.
        foreach (var name in SafeEnvironmentVariables)
        {
            if (System.Environment.GetEnvironmentVariable(name) is { } value)
            {
                environment[name] = value;
            }
        }

        return environment;
    }

    /// <summary>
    /// Splits a command line into arguments on unquoted whitespace. Double
    /// quotes group characters and are removed; backslashes are ordinary
    /// characters.
    /// </summary>
    public static IReadOnlyList<string> SplitCommandLine(string commandLine)
    {
        // An empty or all-whitespace line gives an empty list.
        ArgumentNullException.ThrowIfNull(commandLine);

        var arguments = new List<string>();
        var current = new System.Text.StringBuilder();
        var quoted = false;
        var inArgument = false;

        foreach (var character in commandLine)
        {
            // Marking the argument as started makes a bare pair of quotes an empty argument: a ""
            // b gives ["a", "", "b"]. Quotes can sit mid-argument: a"b c"d gives ["ab cd"].
            if (character == '"')
            {
                quoted = !quoted;

                inArgument = true;
            }
            else if (char.IsWhiteSpace(character) && !quoted)
            {
                // Only the first whitespace after an argument ends it, so runs of spaces produce
                // no empty arguments.
                if (inArgument)
                {
                    arguments.Add(current.ToString());

                    current.Clear();

                    inArgument = false;
                }
            }
            else
            {
                // A backslash is kept as typed, so C:\dir\ stays C:\dir\ and a backslash never
                // escapes a quote.
                current.Append(character);

                inArgument = true;
            }
        }

        // An unclosed quote raises no error: a "b c gives ["a", "b c"].
        if (inArgument)
        {
            arguments.Add(current.ToString());
        }

        return arguments;
    }
}
