/*
 * Checks the path rules that decide what tools may touch: a denylist for system, secret and
 * version-control paths, classification of a path against a working folder, the policy for .filer
 * folders and the filer home, a per-item write scope, a bounded directory walk and the parsing of
 * extension lists. Tests that need real files create them under a TempFolder that is deleted when
 * the test ends.
 */
using DalraDex.IO;
using DalraDex.Security;

namespace DalraDex.Shared.Tests;

public class PathRulesTests
{
    /// <summary>
    /// A system file present on each platform family: the hosts file under the Windows folder, or
    /// /etc/hosts elsewhere.
    /// </summary>
    private static string SystemFile => OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "drivers", "etc", "hosts")
        : "/etc/hosts";

    [Fact]
    public void Denylist_refuses_system_secret_and_version_control_paths_and_allows_plain_files()
    {
        using var folder = new TempFolder();

        // A system path is flagged and given a denial reason; .env and a config under .ssh count
        // as secret files even as relative paths, and anything under .git is denied.
        Assert.True(PathDenylist.IsSystemPath(SystemFile));
        Assert.NotNull(PathDenylist.GetDenialReason(SystemFile));
        Assert.True(PathDenylist.IsSecretFile(Path.Combine(folder.Path, ".env")));
        Assert.True(PathDenylist.IsSecretFile(Path.Combine(".ssh", "config")));
        Assert.True(PathDenylist.IsDenied(Path.Combine(folder.Path, ".git", "config")));

        // An ordinary file inside the temp folder, and the temp folder itself, pass the denylist.
        var plain = folder.Write("notes/report.md");
        Assert.False(PathDenylist.IsDenied(plain));
        Assert.False(PathDenylist.IsSystemPath(folder.Path));

        // A .pem file gets a denial reason, and the refusal message built from it names the file.
        var reason = PathDenylist.GetDenialReason(Path.Combine(folder.Path, "server.pem"))!;
        Assert.Contains("server.pem", PathDenylist.RefusalMessage("server.pem", reason));
    }

    [Fact]
    public void FolderScope_tells_roots_profile_and_working_folder_containment()
    {
        using var folder = new TempFolder();
        var inside = folder.Write("sub/a.txt");

        // The root of the temp folder's drive is a filesystem root and the temp folder is not;
        // IsProfileRoot ignores a trailing separator but rejects a subfolder.
        Assert.True(FolderScope.IsFilesystemRoot(Path.GetPathRoot(folder.Path)!));
        Assert.False(FolderScope.IsFilesystemRoot(folder.Path));
        Assert.True(FolderScope.IsProfileRoot(folder.Path + Path.DirectorySeparatorChar, folder.Path));
        Assert.False(FolderScope.IsProfileRoot(Path.Combine(folder.Path, "sub"), folder.Path));

        // A file inside the working folder is Plugin, while a sibling whose path merely begins
        // with the folder's path is Roots, so containment is by whole path segments, not string
        // prefix.
        Assert.Equal(FolderScope.Plugin, FolderScope.Kind(inside, folder.Path));
        Assert.Equal(FolderScope.Roots, FolderScope.Kind(folder.Path + "-sibling", folder.Path));
    }

    [Fact]
    public void DotFiler_is_closed_to_tools_except_its_artifacts_and_the_filer_home_is_closed_whole()
    {
        // Relative paths under .filer are closed, including .filer itself and a path that climbs
        // out of artifacts with .., while files under .filer/artifacts and paths outside .filer
        // are writable.
        Assert.False(DotFilerPolicy.IsAgentWritable(Path.Combine(".filer", "settings.json")));
        Assert.False(DotFilerPolicy.IsAgentWritable(".filer"));
        Assert.False(DotFilerPolicy.IsAgentWritable(Path.Combine(".filer", "artifacts", "..", "settings.json")));
        Assert.True(DotFilerPolicy.IsAgentWritable(Path.Combine(".filer", "artifacts", "app", "index.html")));
        Assert.True(DotFilerPolicy.IsAgentWritable(Path.Combine("docs", "a.md")));

        using var folder = new TempFolder();
        // The home folder is never created here; a file in it is refused, a .filer folder inside a
        // project is refused, and an ordinary project file is allowed.
        var home = Path.Combine(folder.Path, "home");
        Assert.False(DotFilerPolicy.IsAgentWritableAbsolute(Path.Combine(home, "ui-config.json"), home));
        Assert.False(DotFilerPolicy.IsAgentWritableAbsolute(Path.Combine(folder.Path, "proj", ".filer", "rules.md"), home));
        Assert.True(DotFilerPolicy.IsAgentWritableAbsolute(Path.Combine(folder.Path, "proj", "out.csv"), home));
    }

    [Fact]
    public void ItemWriteScope_refuses_foreign_names_and_keeps_an_item_run_to_its_own_names()
    {
        using var folder = new TempFolder();
        string In(string name) => Path.Combine(folder.Path, name);

        // foreign lists files an item run must not write, writeOnly lists further files it may
        // write, and items names the items themselves.
        var scope = new ItemWriteScope(folder.Path,
            foreign: [In("index.md")],
            writeOnly: [In("report.pdf"), In("out/summary.md")],
            items: [In("report.pdf")]);

        Assert.False(scope.IsEmpty);
        Assert.NotNull(scope.ForeignRefusal(In("index.md")));
        // A writeOnly file counts as its own, and so does report.ko.md, which begins with the
        // item's base name; an unrelated file is refused, and Refusal also takes a name relative
        // to the root.
        Assert.Null(scope.NotOwnRefusal(In("out/summary.md")));
        Assert.Null(scope.NotOwnRefusal(In("report.ko.md")));
        Assert.NotNull(scope.NotOwnRefusal(In("other.txt")));
        Assert.NotNull(scope.Refusal("index.md"));

        // report_summary.md is derived from report.pdf, while reports.md, which only shares the
        // letters, is not.
        Assert.True(ItemWriteScope.IsDerivedOutput(In("report.pdf"), In("report_summary.md")));
        Assert.False(ItemWriteScope.IsDerivedOutput(In("report.pdf"), In("reports.md")));
        // With neither foreign nor writeOnly files the scope is empty even though it names an
        // item.
        Assert.True(new ItemWriteScope(folder.Path, null, null, [In("report.pdf")]).IsEmpty);
    }

    [Fact]
    public void BoundedFileWalk_skips_what_it_is_told_and_stops_at_its_entry_budget()
    {
        using var folder = new TempFolder();
        folder.Write("a.txt");
        folder.Write("sub/b.txt");
        folder.Write(".filer/settings.json");

        // The filter drops .filer and all beneath it; folders are entries too, so sub appears
        // beside its file, and a walk that finishes leaves StoppedBecause null.
        var walk = new BoundedFileWalk(100, TimeSpan.FromSeconds(30));
        var entries = walk.Entries(folder.Path, recursive: true, rel => rel.StartsWith(".filer", StringComparison.Ordinal)).ToList();
        Assert.Equal(
            new[] { "a.txt", "sub", Path.Combine("sub", "b.txt") },
            entries.Select(e => e.RelativePath).Order(StringComparer.Ordinal));
        Assert.Null(walk.StoppedBecause);

        // With a budget of 2 the walk yields exactly two entries and records the budget as the
        // reason it stopped.
        var bounded = new BoundedFileWalk(2, TimeSpan.FromSeconds(30));
        Assert.Equal(2, bounded.Entries(folder.Path, recursive: true).Count());
        Assert.Equal("2 entries", bounded.StoppedBecause);
    }

    [Fact]
    public void FilePatternList_reads_extensions_as_typed()
    {
        // Extensions are lowercased and given a leading dot whether typed as *.PDF, docx or .md,
        // split on commas and semicolons with spaces trimmed; a list of only separators gives
        // null, and Patterns keeps each entry as typed.
        Assert.Equal(new[] { ".docx", ".md", ".pdf" }, FilePatternList.Extensions("*.PDF, docx;.md")!.Order());
        Assert.Null(FilePatternList.Extensions(" , "));
        Assert.Equal(new[] { "*.cs", "*.txt" }, FilePatternList.Patterns("*.cs;*.txt"));
    }
}
