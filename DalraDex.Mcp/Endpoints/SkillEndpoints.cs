using DalraDex.Mcp.Sessions;
using DalraDex.Mcp.WorkingAgent.AgentTree;
using DalraDex.Rag;
using DalraDex.Wire;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;

namespace DalraDex.Mcp.Endpoints;

/// <summary>The Agent Skills the Agent can see, and designing new ones.</summary>
public static partial class SkillEndpoints
{
    public static IEndpointRouteBuilder MapSkillEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet(
            "/api/skills",
            async (string? folder, SkillCatalogService catalog, WorkingAgentSettingsLoader settingsLoader, ILoggerFactory log, CancellationToken ct) =>
            {
                var profileRoot = Path.Combine(FilerPaths.Home, "skills");
                // A blank folder is passed as null, so no project root is included.
                var roots = AgentProcessManager.SkillRootsFor(
                    string.IsNullOrWhiteSpace(folder) ? null : folder,
                    FilerPaths.Home,
                    AgentProcessManager.BundledSkillsDirectory);

                // This folder's allow-list decides which skills the picker reports as loaded — a
                // filter over what is on disk, not an extra root.
                IReadOnlyList<string>? allowList = null;
                string? settingsError = null;
                // The allow-list is read only when a project is named; otherwise it stays null,
                // meaning load all.
                if (!string.IsNullOrWhiteSpace(folder))
                {
                    try
                    {
                        allowList = (await settingsLoader.LoadResolvedAsync(folder, true, null, ct)).Settings.SkillAllowList;
                    }
                    catch (AgentSettingsUnreadableException e)
                    {
                        // An unreadable settings file means the Agent the user NAMED has no
                        // effective configuration, so its load would fail. A catalog that offered
                        // the profile's skills anyway would be offering skills for an Agent that
                        // doesn't exist — an empty list with the reason on it is honest.
                        allowList = Array.Empty<string>();
                        settingsError = e.Message;
                    }
                }

                SkillListReply listed;
                try
                {
                    listed = await catalog.ListAsync(roots, ct);
                }
                catch (SkillCatalogException e)
                {
                    // Discovery could not run, or ran over the wrong directory. Either way the
                    // catalog is unavailable; the console must show the cause, not an empty list.
                    LogListFailed(log.CreateLogger(nameof(SkillEndpoints)), e);
                    // 503 rather than an empty 200, so the console can tell "no skills" apart from
                    // "listing failed".
                    return Results.Problem(e.Message, statusCode: StatusCodes.Status503ServiceUnavailable, title: "Skills could not be listed");
                }

                return Results.Ok(Compose(folder, profileRoot, roots, allowList, settingsError, listed));
            });

        app.MapPost(
            "/api/skills",
            (AddSkillRequest request) =>
            {
                var outcome = AddToProfile(request.SourceDirectory, Path.Combine(FilerPaths.Home, "skills"));
                return outcome.Error is not null
                    ? Results.Problem(outcome.Error, statusCode: outcome.Status, title: "The skill was not added")
                    : Results.Ok(new { outcome.Name });
            });

        app.MapDelete(
            "/api/skills/{name}",
            (string name) =>
            {
                var outcome = RemoveFromProfile(name, Path.Combine(FilerPaths.Home, "skills"));
                return outcome.Error is not null
                    ? Results.Problem(outcome.Error, statusCode: outcome.Status, title: "The skill was not removed")
                    : Results.NoContent();
            });
        return app;
    }

    /// <summary>
    /// Whether <paramref name="name"/> is a spec-valid Agent Skill name (agentskills.io): 1 to 64
    /// lowercase ASCII letters, digits and hyphens, no leading, trailing or doubled hyphen. A
    /// skill's <c>name</c> must equal its parent directory's, so this is also the folder's name.
    /// Pure; no filesystem.
    /// </summary>
    internal static bool IsSkillName(string name)
    {
        // "pdf-tools" passes; "-a", "a-", "a--b", "Pdf" and a 65-character name fail.
        if (name.Length is < 1 or > 64) return false;
        if (!name.All(c => c is >= 'a' and <= 'z' || c is >= '0' and <= '9' || c == '-')) return false;
        if (name[0] == '-' || name[^1] == '-') return false;
        return !name.Contains("--", StringComparison.Ordinal);
    }

    internal readonly record struct SkillFileOutcome(string? Name, string? Error, int Status);

    /// <summary>
    /// Copies a skill folder to <c>~/.filer/skills</c> — the filer's own place for skills. Never
    /// into an Agent folder: design a skill, test it on that Agent, then move it here to share it
    /// across every Agent.
    /// </summary>
    internal static SkillFileOutcome AddToProfile(string? sourceDirectory, string profileRoot)
    {
        // Whitespace or a missing directory is rejected before any path is resolved or the name is
        // checked.
        if (string.IsNullOrWhiteSpace(sourceDirectory) || !Directory.Exists(sourceDirectory))
            return new(null, "That folder does not exist.", StatusCodes.Status400BadRequest);
        if (!File.Exists(Path.Combine(sourceDirectory, "SKILL.md")))
            return new(null, "That folder has no SKILL.md — a skill is a folder with a SKILL.md file in it.", StatusCodes.Status400BadRequest);

        // GetFullPath turns "." or a relative path into a real folder name. Trimming the ending
        // separator keeps "…/my-skill/" from yielding an empty name.
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(sourceDirectory)));
        if (!IsSkillName(name))
            return new(null, $"A skill's folder name must use lowercase letters, digits and single hyphens; \"{name}\" does not.", StatusCodes.Status400BadRequest);

        var target = Path.Combine(profileRoot, name);
        // Refuse rather than replace: adding a skill the profile already has is a question the
        // OWNER answers, and the GUI asks it before calling.
        if (Directory.Exists(target))
            return new(null, $"You already have a skill named \"{name}\". Remove it first to replace it.", StatusCodes.Status409Conflict);
        // Catches a source nested under the profile, such as profileRoot/a/b. The Directory.Exists
        // check above already handled a source that is exactly profileRoot/name. Without this
        // check, a skill would be copied from inside the profile into the profile itself.
        if (IsInside(Path.GetFullPath(profileRoot), Path.GetFullPath(sourceDirectory)))
            return new(null, "That folder is already one of your skills.", StatusCodes.Status409Conflict);

        // The target was confirmed absent just above, so CopyTo, which does not overwrite, starts
        // from an empty directory.
        CopyDirectory(sourceDirectory, target);
        return new(name, null, StatusCodes.Status200OK);
    }

    /// <summary>
    /// Removes a skill FOLDER from <c>~/.filer/skills</c>. Only the filer's own copies are here —
    /// a project's skills sit in its own directory and are the project's to remove.
    /// </summary>
    internal static SkillFileOutcome RemoveFromProfile(string? name, string profileRoot)
    {
        // IsSkillName admits only lowercase letters, digits and hyphens, so the name cannot hold a
        // separator or "..". The recursive delete below therefore always targets a direct child of
        // profileRoot.
        if (!IsSkillName(name!))
            return new(null, "That is not a skill name.", StatusCodes.Status400BadRequest);

        var target = Path.Combine(profileRoot, name!);
        if (!Directory.Exists(target))
            return new(null, $"There is no skill named \"{name}\" in your skills.", StatusCodes.Status404NotFound);

        // Removes the skill's whole folder tree, not just its SKILL.md.
        Directory.Delete(target, recursive: true);
        return new(name, null, StatusCodes.Status204NoContent);
    }

    /// <summary>Whether <paramref name="child"/> is inside <paramref name="parent"/>.</summary>
    private static bool IsInside(string parent, string child)
    {
        // The trailing separator stops sibling folders from matching by prefix. For example,
        // "/h/skills2" does not start with "/h/skills/", so it is not counted as inside
        // "/h/skills".
        var parentWithSeparator = Path.TrimEndingDirectorySeparator(parent) + Path.DirectorySeparatorChar;
        // Windows paths compare case-insensitively; other platforms compare them exactly.
        return child.StartsWith(parentWithSeparator, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    /// <summary>
    /// Copies a directory tree. Symlinks are NOT followed or copied — a skill folder is a few
    /// small text files, and following a link out of it could copy an entire drive into the
    /// profile.
    /// </summary>
    private static void CopyDirectory(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var entry in new DirectoryInfo(source).EnumerateFileSystemInfos())
        {
            // LinkTarget is non-null for a symbolic link or junction, whether file or directory.
            // Such entries are skipped entirely, so nothing outside the source tree gets copied.
            if (entry.LinkTarget is not null) continue;
            var to = Path.Combine(target, entry.Name);
            if (entry is DirectoryInfo dir) CopyDirectory(dir.FullName, to);
            else ((FileInfo)entry).CopyTo(to);
        }
    }

    /// <summary>
    /// Joins the host's effective allow-list with what discovery found on disk, so the console
    /// shows each skill's source and whether this launch will load it.
    /// </summary>
    internal static SkillCatalogDto Compose(
        string? folder,
        string profileRoot,
        IReadOnlyList<string> roots,
        IReadOnlyList<string>? allowList,
        string? settingsError,
        SkillListReply listed)
    {
        // A project's own skills live under <folder>/.filer/skills. Only a root at that path is
        // reported as "folder".
        var folderRoot = string.IsNullOrWhiteSpace(folder) ? null : Path.Combine(folder, ".filer", "skills");
        // The checks run in order, so a root matching more than one kind takes the first: folder,
        // then profile, then bundled.
        string RootKind(string root) =>
            SamePath(root, folderRoot) ? "folder" :
            SamePath(root, profileRoot) ? "profile" :
            SamePath(root, AgentProcessManager.BundledSkillsDirectory) ? "bundled" :
            "other";

        // Names match the allow-list case-insensitively. A null list means every discovered skill
        // counts as loaded; an empty list, set when settings are unreadable, means none do.
        var allowed = allowList is { } ? new HashSet<string>(allowList, StringComparer.OrdinalIgnoreCase) : null;
        return new SkillCatalogDto(
            ProfileRoot: profileRoot,
            Roots: roots.Select(r => new SkillRootDto(r, RootKind(r))).ToList(),
            AllowList: allowList,
            SettingsError: settingsError,
            Skills: listed.Skills.Select(s => new SkillDto(
                s.Name,
                s.Description,
                s.Directory,
                RootKind(s.Root),
                s.License,
                s.Compatibility,
                allowed is null || allowed.Contains(s.Name))).ToList(),
            Diagnostics: listed.Diagnostics);
    }

    /// <summary>
    /// A null b never matches. With no folder named, no root is labelled "folder".
    /// </summary>
    private static bool SamePath(string a, string? b) =>
        b is not null && VolumePath.Same(a, b);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Listing Agent Skills failed")]
    private static partial void LogListFailed(ILogger logger, Exception ex);
}

/// <summary>One root skill discovery looks under, labelled by what it is.</summary>
public sealed record SkillRootDto(string Path, string Kind);

/// <summary>Skills on this machine. "Design a skill" is authoring one of these folders.</summary>
/// <remarks>
/// <paramref name="AllowList"/> is the effective <c>skillAllowList</c> for the folder asked
/// about — what that Agent WOULD load — or <c>null</c> when no project was named, which is the
/// same as "load all". <paramref name="SettingsError"/> is set when the configuration file
/// cannot be read: the Agent the user named then has NO effective configuration, so the row must
/// say that rather than offer the profile's skills for an Agent that doesn't exist.
/// </remarks>
public sealed record SkillCatalogDto(string ProfileRoot, IReadOnlyList<SkillRootDto> Roots, IReadOnlyList<string>? AllowList, string? SettingsError, IReadOnlyList<SkillDto> Skills, IReadOnlyList<SkillListDiagnostic> Diagnostics);

/// <summary>The body of a request to add a skill — the folder to copy.</summary>
public sealed record AddSkillRequest(string? SourceDirectory);
