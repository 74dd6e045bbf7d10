namespace DalraDex.Agent.Permissions;

/// <summary>
/// The action category an invocation of a tool performs — what the boundary's
/// change gates require before a tool changes anything.
///
/// Category, not tool name: the gate matches on this vocabulary. A tool neither the
/// table nor a host declaration knows has no category.
/// </summary>
public static class ToolActionCategories
{
    /// <summary>
    /// The table uses only create, modify, delete and execute. External comes only from
    /// CategoryFromAnnotations, so it is missing from Categories unless a host declares it.
    /// </summary>
    private const string Create = "create";
    private const string Modify = "modify";
    private const string Delete = "delete";
    private const string Execute = "execute";
    private const string External = "external";

    /// <summary>
    /// Name → category, as compiled into the table. Host declarations for a name
    /// listed here are ignored.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Map => Table;

    /// <summary>
    /// The category an MCP tool's declared annotations imply, where no table covers
    /// it.
    ///
    /// <c>openWorldHint=true</c> → <c>external</c>, ahead of every other hint.
    /// <c>readOnlyHint=true</c> → no category.
    /// <c>destructiveHint=true</c> → <c>delete</c>.
    /// <c>readOnlyHint=false</c> → <c>modify</c>.
    /// A tool that declares none of these maps to no category at all.
    /// </summary>
    public static string? CategoryFromAnnotations(bool? readOnlyHint, bool? destructiveHint, bool? openWorldHint)
    {
        // Checked first, so an open-world tool gates as external even when it also claims
        // read-only or destructive.
        if (openWorldHint == true)
        {
            return External;
        }

        // Read-only beats destructive: a tool reporting both gets no category.
        if (readOnlyHint == true)
        {
            return null;
        }

        if (destructiveHint == true)
        {
            return Delete;
        }

        // Only an explicit false means modify. A null readOnlyHint with no other hint yields no
        // category.
        if (readOnlyHint == false)
        {
            return Modify;
        }

        return null;
    }

    private static bool TryLookup(string toolName, DeclaredToolCategories? declared, out string category)
    {
        // The compiled table is consulted before declarations, keeping its category authoritative,
        // as Register does.
        if (Table.TryGetValue(toolName, out category!))
        {
            return true;
        }

        return declared is not null && declared.TryGet(toolName, out category);
    }

    /// <summary>
    /// Names ignore case. A name absent here and not declared by the host has no category.
    /// </summary>
    private static readonly Dictionary<string, string> Table = new(StringComparer.OrdinalIgnoreCase)
    {
        // Modify — writes to files or state that already exist or will.
        ["WriteFile"] = Modify, ["EditFile"] = Modify,
        ["MoveFile"] = Modify, ["CopyFile"] = Modify,
        ["CollectJsonFiles"] = Modify, ["append_record"] = Modify,

        // Create — memory work entering the system.
        ["memorize_file"] = Create, ["memorize_files"] = Create, ["memorize_web_page"] = Create,

        // Screen captures produce new files.
        ["CaptureScreen"] = Create,
        ["CaptureScreenRegion"] = Create,
        ["CaptureWindow"] = Create,
        ["CaptureMonitor"] = Create,

        // A write by another name.
        ["restore_file_version"] = Modify,

        ["hand_off"] = Modify,

        // Unmaking a memory is destruction of a recoverable kind, so it gates as
        // delete.
        ["unmemorize_file"] = Delete,

        // Delete — destroys data or terminates things.
        ["DeleteFile"] = Delete, ["DeleteDirectory"] = Delete,

        // Execute — runs arbitrary commands on the host or a declared local plugin.
        ["ExecuteCommand"] = Execute, ["KillProcessTree"] = Execute,
        ["RunLocalPlugin"] = Execute,
    };

    /// <summary>
    /// The argument naming what a tool writes, for the tools whose written path
    /// decides between <c>create</c> and <c>modify</c>.
    ///
    /// <c>CopyFile</c> writes its <c>destination</c>, not its source. A tool missing
    /// here resolves from its category alone.
    /// </summary>
    private static readonly Dictionary<string, string> TargetArgument = new(StringComparer.OrdinalIgnoreCase)
    {
        ["WriteFile"] = "path",
        ["CopyFile"] = "destination",
        ["CollectJsonFiles"] = "outputPath",
    };

    /// <summary>
    /// The vocabulary: every category the compiled table uses.
    /// </summary>
    public static IReadOnlySet<string> Categories { get; } = Table.Values
        .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The categories a tool may perform, by name alone — without its arguments.
    ///
    /// A tool whose written path decides the outcome reports both <c>create</c> and
    /// its table category; any other known tool reports its single category, and an
    /// unknown tool reports none.
    /// </summary>
    public static IReadOnlyList<string> CategoriesOf(string toolName, DeclaredToolCategories? declared = null)
    {
        // Unknown tools report an empty list, never null.
        if (!TryLookup(toolName, declared, out var category))
        {
            return [];
        }

        // Name-only view, create first. For example WriteFile gives [create, modify] and
        // DeleteFile gives [delete].
        return TargetArgument.ContainsKey(toolName)
            ? [Create, category]
            : [category];
    }

    /// <summary>
    /// The category of one invocation. <paramref name="fileExists"/> decides the
    /// <c>create</c>/<c>modify</c> split for a write: overwriting an existing file is
    /// a modify, writing a new path is a create. The default reads the real filesystem.
    /// </summary>
    public static bool TryResolve(
        string toolName,
        IReadOnlyDictionary<string, object?>? args,
        out string category,
        Func<string, bool>? fileExists = null,
        DeclaredToolCategories? declared = null)
    {
        if (!TryLookup(toolName, declared, out category))
        {
            return false;
        }

        // No target argument for the tool, no args, or the argument missing: the table category
        // stands.
        if (!TargetArgument.TryGetValue(toolName, out var argumentName)
            || args is null
            || !args.TryGetValue(argumentName, out var value))
        {
            return true;
        }

        // Null or empty keeps the table category. Whitespace-only falls through and fails the
        // rooted-path test below.
        var raw = value?.ToString();
        if (raw is null || raw.Length == 0)
        {
            return true;
        }

        // Only a rooted path, or one carrying the working-path prefix, can be checked
        // against the disk; anything else keeps the table's category.
        if (!Path.IsPathRooted(raw.Trim())
            && !raw.TrimStart().StartsWith("[WorkingPath:", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        string path;
        try
        {
            // Any normalisation error keeps the table category instead of failing the lookup.
            path = DalraDex.Agent.Tools.PathHelper.NormalizePath(raw, null);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or IOException)
        {
            return true;
        }

        // Callers may inject the existence check. File.Exists is false for a directory, so a
        // directory target resolves as create.
        fileExists ??= File.Exists;

        // Replaces the table category for every target tool: an existing target is modify and a
        // new path is create, whatever the table says.
        category = fileExists(path) ? Modify : Create;
        return true;
    }

    /// <summary>
    /// A tool's category, preferring the compiled Table and falling back to
    /// host declarations (DeclaredToolCategories.Register).
    /// </summary>
    public static bool TryGetCategory(
        string toolName,
        out string category,
        DeclaredToolCategories? declared = null) => TryLookup(toolName, declared, out category);

    /// <summary>
    /// Every category the boundary now knows — the compiled vocabulary plus live
    /// declarations by the host.
    /// </summary>
    public static IReadOnlySet<string> CategoriesWith(DeclaredToolCategories? declared)
    {
        // With no declarations the shared static set is returned, not a copy.
        if (declared is null)
        {
            return Categories;
        }

        // A fresh set per call, so it includes declarations registered since the last call.
        return Categories.Concat(declared.Categories)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }
}
