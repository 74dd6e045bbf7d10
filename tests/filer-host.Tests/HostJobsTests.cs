/*
 * Builds host services directly, without a web server, and checks one job per test: agent process
 * lifetime, file versions, embedding dimension drift and channel registration. Registry gives each
 * caller a channel registry stored under a fresh folder, so tests never share channels. Runtime
 * builds a plugin runtime supervisor, with or without a command, for services that need one.
 * Options are wrapped with Options.Create and loggers are null loggers, so no container is
 * involved.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using DalraDex.Mcp.Channels;
using DalraDex.Mcp.Diagnostics;
using DalraDex.Mcp.Hosting;
using DalraDex.Mcp.Plugins.Runtime;
using DalraDex.Mcp.Sessions;
using DalraDex.Mcp.Telemetry;
using DalraDex.Mcp.Tools;
using DalraDex.Mcp.Versions;
using DalraDex.Mcp.WorkingAgent.AgentTree;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace FilerHost.Tests;

public class HostJobsTests
{
    /// <summary>
    /// A fresh folder per call keeps each registry's channel files apart.
    /// </summary>
    private static ChannelRegistry Registry() => new(Options.Create(new ChannelOptions
    {
        ChannelsBasePath = Path.Combine(Programs.NewFolder(), "channels"),
    }), NullLogger<ChannelRegistry>.Instance);

    /// <summary>
    /// The 30-second ready timeout applies only when a command is given. The channel test passes
    /// none.
    /// </summary>
    private static PluginRuntimeSupervisor Runtime(string? command) => new(
        Options.Create(new PluginRuntimeOptions { Command = command, ReadyTimeout = TimeSpan.FromSeconds(30) }),
        Options.Create(new AgentProcessOptions()),
        NullLoggerFactory.Instance,
        hostCredentials: new HostCredentials());

    [Fact]
    public async Task AgentProcessManager_spawns_dalradex_for_a_session_and_reaps_it_when_idle()
    {
        var credentials = new HostCredentials();
        // An idle timeout of 1 ms makes the session count as idle almost at once, so the reclaim
        // below finds it.
        var manager = new AgentProcessManager(
            Options.Create(new AgentProcessOptions
            {
                ExecutablePath = Programs.Dalradex,
                HostUrl = "http://127.0.0.1:9",
                IdleSessionTimeout = TimeSpan.FromMilliseconds(1),
            }),
            Registry(), NullLogger<AgentProcessManager>.Instance, hostCredentials: credentials);

        // Spawns the dalradex child for session "chat-1" in channel "default", working on a fresh
        // folder.
        var session = await manager.SpawnAsync("chat-1", "default", folderPath: Programs.NewFolder());
        var pid = session.Process!.Id;
        Assert.Equal(AgentSessionState.Running, session.State);
        Assert.Same(session, manager.TryGetSession("chat-1"));

        // 20 ms exceeds the 1 ms idle timeout, so exactly one session is reclaimed. It is then no
        // longer found and has ended.
        await Task.Delay(20);
        Assert.Equal(1, await manager.ReclaimIdleSessionsAsync());
        Assert.Null(manager.TryGetSession("chat-1"));
        Assert.Equal(AgentSessionState.Ended, session.State);
        // The process id is taken before reclaiming so the child's exit can be checked afterwards.
        Assert.True(Exited(pid));
    }

    /// <summary>
    /// Waits up to 5 seconds for the process to exit. GetProcessById throws ArgumentException when
    /// no process with that id runs, which counts as exited.
    /// </summary>
    private static bool Exited(int pid)
    {
        try { return Process.GetProcessById(pid).WaitForExit(5000); }
        catch (ArgumentException) { return true; }
    }

    [Fact]
    public async Task File_versions_are_kept_listed_diffed_and_restored_through_oops()
    {
        var folder = Programs.NewFolder();
        Directory.CreateDirectory(Path.Combine(folder, ".filer"));
        var file = Path.Combine(folder, "notes.txt");
        File.WriteAllText(file, "one\ntwo\n");
        // The version service uses the oops binary, resolved from the same setting the host reads.
        var versions = new FileVersionService(
            OopsBinary.Resolve(new ConfigurationBuilder().AddInMemoryCollection(
                [new("FilerVersions:BinaryPath", Programs.Oops)]).Build()),
            NullLogger<FileVersionService>.Instance);
        IPreReplaceVersioning keep = new HostOutputVersioning(versions, NullLogger<HostOutputVersioning>.Instance);
        // Keeps the current "one\ntwo\n" as a version before the file is overwritten with
        // "one\nthree\n".
        await keep.KeepAsync(file, "append_record", default);
        File.WriteAllText(file, "one\nthree\n");

        var manager = new AgentProcessManager(Options.Create(new AgentProcessOptions()), Registry(), NullLogger<AgentProcessManager>.Instance);
        // The session is inserted directly so that the scope provider resolves session "s" to this
        // folder.
        manager.SessionsForTesting["s"] = new AgentSession { SessionId = "s", ChannelId = "default", FolderPath = folder };
        var tools = new FileVersionTools(versions, new SessionScopeProvider(manager, new WorkingAgentSettingsLoader()) { SessionId = "s" });

        var list = await tools.ListFileVersions(file);
        Assert.True(list.Success, list.Error);
        // A single kept version, numbered 1. Its diff against the current file removes "two" and
        // adds "three".
        Assert.Equal([1], list.Versions.Select(v => v.Number));
        var diff = await tools.DiffFileVersion(file, 1);
        Assert.Contains("-two", diff.Diff);
        Assert.Contains("+three", diff.Diff);
        // With no version number, the restore brings back "one\ntwo\n", and the content it
        // replaced is kept as version 2.
        var restored = await tools.RestoreFileVersion(file);
        Assert.True(restored.Success, restored.Error);
        Assert.Equal("one\ntwo\n", File.ReadAllText(file));
        Assert.Equal(2, restored.KeptAsVersion);

        // Session "none" is not registered, so the restore fails.
        var outside = await new FileVersionTools(versions, new SessionScopeProvider(manager, new WorkingAgentSettingsLoader()) { SessionId = "none" })
            .RestoreFileVersion(file);
        Assert.False(outside.Success);
    }

    [Fact]
    public void Vectors_left_at_one_old_dimension_beside_the_current_one_are_recoverable_and_two_old_ones_are_fatal()
    {
        // With 1536 current, stored dimensions 768 and 1536 leave one old dimension beside the
        // current one, which is recoverable. 384 and 768 are two old dimensions with no current
        // one, which is fatal.
        var restartMidReindex = EmbeddingDimDriftDetector.CheckDrift([768, 1536], 1536);
        Assert.Equal((true, DriftDisposition.Recoverable), (restartMidReindex.HasDrift, restartMidReindex.Disposition));
        Assert.Equal(DriftDisposition.Fatal, EmbeddingDimDriftDetector.CheckDrift([384, 768], 1536).Disposition);
    }

    [Fact]
    public async Task Channel_registry_registers_resolves_by_path_and_unregisters_a_folder()
    {
        var registry = Registry();
        var channels = new FolderChannelService(registry,
            new PluginHookNotifier(Runtime(null), NullLogger<PluginHookNotifier>.Instance),
            NullLogger<FolderChannelService>.Instance);
        var folder = Programs.NewFolder();

        // Registers the folder as a channel. A lookup by the path with a trailing separator finds
        // the same channel, and a second EnsureAsync returns the same id.
        var id = await channels.EnsureAsync(folder, "Work");
        Assert.Equal(id, (await registry.FindByPathAsync(folder + Path.DirectorySeparatorChar))?.ChannelId);
        Assert.Equal(id, await channels.EnsureAsync(folder, "Work"));

        // After removal, the path resolves to no channel.
        await channels.RemoveAsync(folder);
        Assert.Null(await registry.FindByPathAsync(folder));
    }
}
