using DalraDex.Mcp.Hosting;
using DalraDex.Mcp.Sessions;
using DalraDex.Mcp.Versions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace FilerHost.Tests;

public class AgentStackTests
{
    [Fact]
    public async Task Skill_catalog_lists_the_skills_dalradex_finds_under_the_roots()
    {
        var root = Programs.NewFolder();
        Directory.CreateDirectory(Path.Combine(root, "tidy-notes"));
        File.WriteAllText(Path.Combine(root, "tidy-notes", "SKILL.md"), "---\nname: tidy-notes\ndescription: Tidies notes.\n---\n\nDo it.\n");
        // Only the executable path is set. The catalog gets its answer by launching dalradex in
        // its list-skills mode.
        var runner = new DalraDexOneShotRunner(
            Options.Create(new AgentProcessOptions { ExecutablePath = Programs.Dalradex }),
            NullLogger<DalraDexOneShotRunner>.Instance, new HostCredentials());

        var listed = await new SkillCatalogService(runner).ListAsync([root], default);

        var skill = Assert.Single(listed.Skills);
        Assert.Equal(("tidy-notes", "Tidies notes."), (skill.Name, skill.Description));
    }

    [Fact]
    public async Task An_agent_edit_is_kept_once_per_turn_a_created_file_is_noted_and_app_undo_puts_the_turn_back()
    {
        var folder = Programs.NewFolder();
        // Undo works per app, and an app is a folder under the artifacts directory; "budget" is
        // the app's name.
        var app = Path.Combine(AppUndoService.ArtifactsDir(folder), "budget");
        Directory.CreateDirectory(app);
        var page = Path.Combine(app, "index.html");
        File.WriteAllText(page, "v1");
        var versions = new FileVersionService(
            OopsBinary.Resolve(new ConfigurationBuilder().AddInMemoryCollection([new("FilerVersions:BinaryPath", Programs.Oops)]).Build()),
            NullLogger<FileVersionService>.Instance);
        var session = new AgentSession { SessionId = "s", ChannelId = "default", FolderPath = folder, TurnId = "t1" };

        // The first keep of a file in turn t1 saves its content at that moment ("v1") as version
        // 1.
        var kept = await AgentEditSnapshot.KeepAsync(session, "s", page, "write_file", versions, Programs.Home, default);
        Assert.Equal((true, 1), (kept.Saved, kept.Version));
        File.WriteAllText(page, "v2");
        // A second keep in the same turn saves nothing, so the kept version still holds "v1"
        // rather than "v2".
        Assert.Equal("kept_this_turn", (await AgentEditSnapshot.KeepAsync(session, "s", page, "write_file", versions, Programs.Home, default)).Reason);
        var added = Path.Combine(app, "extra.css");
        // A file that does not exist yet is noted in CreatedThisTurn rather than versioned. The
        // file is only written after this call.
        Assert.Equal("new_file", (await AgentEditSnapshot.KeepAsync(session, "s", added, "write_file", versions, Programs.Home, default)).Reason);
        File.WriteAllText(added, "x");

        var undo = new AppUndoService(versions);
        var preview = await undo.PreviewAsync(folder, "t1", session.CreatedThisTurn.Keys, default);
        var listed = Assert.Single(preview.Apps);
        Assert.Equal(("budget", "index.html", "extra.css"), (listed.Name, Assert.Single(listed.Files).Name, Assert.Single(listed.Added)));

        // With removeAdded the file created this turn is deleted, and the kept file goes back to
        // its first version.
        var outcome = await undo.UndoAsync(folder, "t1", "budget", session.CreatedThisTurn.Keys, removeAdded: true, default);
        Assert.Null(outcome.Failed);
        Assert.Equal("v1", File.ReadAllText(page));
        Assert.False(File.Exists(added));
    }
}
