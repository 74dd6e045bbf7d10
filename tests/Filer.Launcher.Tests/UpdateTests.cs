/*
 * Each test gets a fresh temporary home and its own Served, and DisposeAsync removes both.
 * Installed writes an installed 1.0.0 state and host executable, publishes a manifest offering
 * host 1.1.0, and builds an UpdateManager on those paths. FirstRun publishes a manifest for an
 * empty home. The tests drive the update flow of check, staging into pending-updates, promotion,
 * probation and rollback, and signature refusal. Further tests cover bootstrap, hard-linked UI
 * slots, version ordering and resumed downloads.
 */
using DesktopHost.Signatures;
using Filer.Launcher.Models;
using Filer.Launcher.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace Filer.Launcher.Tests;

/// <summary>
/// Update check, staging, promotion, probation and rollback against a manifest served on
/// 127.0.0.1, in a Filer home of its own.
/// </summary>
public sealed class UpdateTests : IAsyncDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own home under a randomly
    /// suffixed temporary directory.
    /// </summary>
    private readonly string _home = Directory.CreateTempSubdirectory("filer-launcher-").FullName;
    private readonly Served _served = new();

    private string Components => Path.Combine(_home, "components");
    private string StateFile => Path.Combine(_home, "components.json");
    private string HostExe => Path.Combine(Components, "host", "filer-host.exe");

    public async ValueTask DisposeAsync()
    {
        await _served.DisposeAsync();
        Directory.Delete(_home, recursive: true);
    }

    /// <summary>An installed 1.0.0 set and a manifest offering host 1.1.0.</summary>
    private UpdateManager Installed(UpdateSignatures? signatures = null)
    {
        // The text "host 1.0.0" is what the tests read back to tell the live executable from the
        // staged one.
        Directory.CreateDirectory(Path.GetDirectoryName(HostExe)!);
        File.WriteAllText(HostExe, "host 1.0.0");
        ComponentState.Write(StateFile, new ComponentState
        {
            Launcher = new ComponentVersion { Version = "1.0.0" },
            Ui = new ComponentVersion { Version = "1.0.0" },
            Host = new ComponentVersion { Version = "1.0.0" },
            Ai = new ComponentVersion { Version = "1.0.0" },
        });
        // The zip holds the new executable and a catalog entry, and the returned Artifact
        // serializes with the manifest's property names.
        var host = _served.Zip("host.zip", ("filer-host.exe", "host 1.1.0"), ("filer-component.cat", "catalog"));
        // Only host has a win-x64 artifact and a newer version, so host is the only update the
        // manifest offers.
        var url = _served.Manifest(new
        {
            manifestVersion = 2,
            ui = new { version = "1.0.0", artifacts = new Dictionary<string, object>() },
            host = new { version = "1.1.0", artifacts = new Dictionary<string, object> { ["win-x64"] = host } },
            ai = new { version = "1.0.0", artifacts = new Dictionary<string, object>() },
        });
        // The rollback directory sits in the same home, and signatures are not checked unless a
        // test supplies its own.
        return new UpdateManager(new ComponentDownloader(), NullLogger<UpdateManager>.Instance, Components,
            Path.Combine(_home, "rollback"), StateFile, url,
            signatures ?? UpdateSignatures.NotChecked(NullLogger.Instance));
    }

    [Fact]
    public async Task A_host_update_is_offered_staged_promoted_on_probation_and_rolled_back_as_a_bad_set()
    {
        var updates = Installed();

        // The check compares the manifest against the installed state and should offer exactly
        // host from 1.0.0 to 1.1.0.
        var check = await updates.CheckForUpdatesAsync();
        var offer = Assert.Single(check.Available);
        Assert.Equal(("host", "1.0.0", "1.1.0"), (offer.Component, offer.FromVersion, offer.ToVersion));
        Assert.True(check.Compatible);

        var progress = new List<int>();
        // Staging lists the set in set.txt, removes the set.staging mark when it finishes, and
        // reports progress that ends at 100.
        await updates.StageUpdatesAsync(["host"], (_, percent) => progress.Add(percent));
        var pending = Path.Combine(_home, "pending-updates");
        Assert.Equal(["host"], File.ReadAllLines(Path.Combine(pending, "set.txt")));
        Assert.False(File.Exists(Path.Combine(pending, "set.staging")));
        Assert.Equal(100, progress[^1]);
        Assert.Equal("host 1.0.0", File.ReadAllText(HostExe)); // staged, not live

        // Promotion makes 1.1.0 live, removes pending-updates and records the previous version in
        // the state's probation entry.
        var promotion = updates.ApplyPendingUpdates();
        Assert.Equal(new PromotedComponent("host", "1.0.0", "1.1.0"), Assert.Single(promotion.Promoted));
        Assert.Equal("host 1.1.0", File.ReadAllText(HostExe));
        Assert.False(Directory.Exists(pending));
        var state = updates.ReadState();
        Assert.Equal("1.1.0", state.Host.Version);
        Assert.Equal("1.0.0", state.Probation!.Components["host"].From);

        // The rollback record's From is the set being left, so its host is 1.1.0.
        var record = updates.RollbackProbationSet("test");
        Assert.Equal("1.1.0", record!.From.Host);
        Assert.Equal("host 1.0.0", File.ReadAllText(HostExe));
        state = updates.ReadState();
        Assert.Equal("1.0.0", state.Host.Version);
        Assert.Null(state.Probation);
        // The rolled-back set is not offered again.
        Assert.Empty((await updates.CheckForUpdatesAsync()).Available);
    }

    [Fact]
    public async Task A_refused_signature_stages_nothing_and_the_version_is_not_offered_again()
    {
        // The check refuses every signature, whatever file it is given.
        var updates = Installed(UpdateSignatures.With(NullLogger.Instance,
            (_, _) => new SignatureCheck(SignatureVerdict.Invalid)));

        await Assert.ThrowsAsync<UpdateSignatureRefusedException>(() => updates.StageUpdatesAsync(["host"]));

        // After the refusal no zip is kept and nothing is pending, and 1.1.0 is not offered even
        // though the manifest still lists it.
        Assert.False(File.Exists(Path.Combine(_home, "pending-updates", "host.zip")));
        Assert.Empty(updates.ApplyPendingUpdates().Promoted);
        Assert.Equal("host 1.0.0", File.ReadAllText(HostExe));
        Assert.Empty((await updates.CheckForUpdatesAsync()).Available);
    }

    [Fact]
    public async Task A_UI_that_exits_with_an_error_before_ui_ready_rolls_the_set_back_and_a_ready_one_proves_it()
    {
        var updates = Installed();
        await updates.StageUpdatesAsync(["host"]);
        updates.ApplyPendingUpdates();
        var probation = new ProbationCoordinator(updates, NullLogger.Instance);

        // The generation returned here ties the later exit and ready calls to this UI start.
        var generation = probation.OnUiStarted();
        // Exit code 1 before any ready report counts as a bad set, and the test expects the reason
        // "ui-exit:code=1".
        var outcome = probation.OnUiExited(generation, 1, null);

        Assert.True(outcome.DidRollBack);
        Assert.Equal("ui-exit:code=1", outcome.Record!.Reason);
        Assert.Equal("1.0.0", updates.ReadState().Host.Version);

        // The next publish goes through: this time the UI says it is ready.
        updates = Installed();
        await updates.StageUpdatesAsync(["host"]);
        updates.ApplyPendingUpdates();
        probation = new ProbationCoordinator(updates, NullLogger.Instance);
        generation = probation.OnUiStarted();
        // Ready alone does not prove the set while the host is not running, but it does once the
        // host is running. After that, an error exit no longer rolls the set back.
        Assert.False(probation.OnUiReady(generation, hostRunning: false));
        Assert.True(probation.OnUiReady(generation, hostRunning: true));
        Assert.False(probation.OnUiExited(generation, 1, null).DidRollBack);
        Assert.Equal("1.1.0", updates.ReadState().Host.Version);
    }

    [Fact]
    public void A_pending_UI_of_a_set_still_staging_or_listed_with_the_host_is_not_promoted_alone_before_launch()
    {
        var updates = Installed();
        // This hand-builds a pending UI: a zip with the UI's two files and a ui.version naming
        // 1.1.0.
        var pending = Directory.CreateDirectory(Path.Combine(_home, "pending-updates")).FullName;
        using (var zip = System.IO.Compression.ZipFile.Open(Path.Combine(pending, "ui.zip"), System.IO.Compression.ZipArchiveMode.Create))
        {
            zip.CreateEntry("Filer.exe");
            zip.CreateEntry("resources/app.asar");
        }
        File.WriteAllText(Path.Combine(pending, "ui.version"), "1.1.0");

        // While the staging mark exists the set is incomplete, so recovery leaves it alone.
        File.WriteAllText(Path.Combine(pending, UpdateManager.StagingMarkFileName), "");
        Assert.Equal(UiRecoveryOutcome.NotNeeded, updates.RecoverUiIfNeeded());
        File.Delete(Path.Combine(pending, UpdateManager.StagingMarkFileName));
        // A set that also lists host is not promoted UI-only before launch.
        File.WriteAllLines(Path.Combine(pending, UpdateManager.PendingSetFileName), ["host", "ui"]);
        Assert.Equal(UiRecoveryOutcome.NotNeeded, updates.RecoverUiIfNeeded());
        Assert.Equal("1.0.0", updates.ReadState().Ui.Version);

        // With ui as the only member, recovery promotes it and the state moves to 1.1.0.
        File.WriteAllLines(Path.Combine(pending, UpdateManager.PendingSetFileName), ["ui"]);
        Assert.Equal(UiRecoveryOutcome.Recovered, updates.RecoverUiIfNeeded());
        Assert.Equal("1.1.0", updates.ReadState().Ui.Version);
    }

    /// <summary>A first-run manifest with host, ai and ui, and the bootstrap that reads it.</summary>
    private (BootstrapService Bootstrap, string Url) FirstRun()
    {
        // This helper puts an artifact under the win-x64 key. This manifest has no
        // manifestVersion, unlike the one in Installed.
        static Dictionary<string, object> WinX64(object artifact) => new() { ["win-x64"] = artifact };
        var url = _served.Manifest(new
        {
            host = new { version = "1.1.0", artifacts = WinX64(_served.Zip("host.zip", ("filer-host.exe", "host"))) },
            ai = new { version = "1.0.1", artifacts = WinX64(_served.Zip("ai.zip", ("dalradex.exe", "ai"))) },
            ui = new { version = "1.2.0", artifacts = WinX64(_served.Zip("ui.zip", ("Filer.exe", "ui"))) },
        });
        return (new BootstrapService(new ComponentDownloader(), NullLogger<BootstrapService>.Instance,
            UpdateSignatures.NotChecked(NullLogger.Instance)), url);
    }

    [Fact]
    public async Task Bootstrap_installs_every_missing_component_from_the_manifest()
    {
        var (bootstrap, url) = FirstRun();
        Assert.False(BootstrapService.AreComponentsInstalled(Components));

        var phases = new List<string>();
        // The callback collects the phase of each status report.
        await bootstrap.BootstrapAsync(Components, StateFile, url, s => phases.Add(s.Phase));

        Assert.True(BootstrapService.AreComponentsInstalled(Components));
        Assert.Equal("ai", File.ReadAllText(Path.Combine(Components, "ai", "dalradex.exe")));
        var state = ComponentState.Read(StateFile);
        Assert.Equal(("1.2.0", "1.1.0", "1.0.1"), (state.Ui.Version, state.Host.Version, state.Ai.Version));
        // Distinct keeps the order in which each phase first appears, so phases may repeat but
        // must first show up in this order.
        Assert.Equal(["checking", "downloading", "extracting", "ready"], phases.Distinct());
    }

    [Fact]
    public async Task Bootstrap_refuses_a_download_whose_hash_does_not_match()
    {
        var (bootstrap, url) = FirstRun();
        // This replaces host.zip after the manifest has recorded the original zip's hash, so the
        // download no longer matches it.
        _served.Put("host.zip", [1, 2, 3]);
        string? error = null;

        var thrown = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            bootstrap.BootstrapAsync(Components, StateFile, url, s => error ??= s.Error));

        Assert.Contains("SHA-256", thrown.Message);
        Assert.Equal(thrown.Message, error);
        // Once host fails, ai is not installed and no state file is written.
        Assert.False(Directory.Exists(Path.Combine(Components, "ai")));
        Assert.False(File.Exists(StateFile));
    }

    [Fact]
    public void A_UI_slot_is_composed_by_hard_links_to_its_runtime_store_and_relinked_when_a_file_is_a_copy()
    {
        // The runtime store for runtime id "r1" holds the shared files, and the slot holds only
        // the app's resources until Compose links the store's files into it.
        var store = Path.Combine(Components, "ui-runtime-r1");
        Directory.CreateDirectory(Path.Combine(store, "locales"));
        File.WriteAllText(Path.Combine(store, "Filer.exe"), "electron");
        File.WriteAllText(Path.Combine(store, "locales", "en.pak"), "en");
        var slot = UiSlots.SlotDir(Components, "1.2.0");
        Directory.CreateDirectory(Path.Combine(slot, "resources"));
        File.WriteAllText(Path.Combine(slot, "resources", "app.asar"), "app");

        Assert.True(UiComposer.Compose(Components, "1.2.0", "r1", NullLogger.Instance));
        Assert.True(HardLink.IsSameFile(Path.Combine(slot, "locales", "en.pak"), Path.Combine(store, "locales", "en.pak")));
        Assert.True(UiSlots.IsComplete(slot));

        // Replacing the linked file with a same-content copy breaks the link, and EnsureComposed
        // is expected to restore it.
        File.Delete(Path.Combine(slot, "Filer.exe"));
        File.WriteAllText(Path.Combine(slot, "Filer.exe"), "electron");
        Assert.False(HardLink.IsSameFile(Path.Combine(slot, "Filer.exe"), Path.Combine(store, "Filer.exe")));
        Assert.True(UiComposer.EnsureComposed(Components, slot, NullLogger.Instance));
        Assert.True(HardLink.IsSameFile(Path.Combine(slot, "Filer.exe"), Path.Combine(store, "Filer.exe")));
    }

    /// <summary>
    /// The parts compare as numbers, so 1.10.0 sorts after 1.9.0. A leading v is ignored, a missing
    /// part counts as 0, and a pre-release suffix sorts before the release. Math.Sign reduces the
    /// results to -1, 0 or 1.
    /// </summary>
    [Theory]
    [InlineData("1.10.0", "1.9.0", 1)]
    [InlineData("v1.2", "1.2.0", 0)]
    [InlineData("1.2.0-beta", "1.2.0", -1)]
    [InlineData("0.0.0", "1.0.0", -1)]
    public void Versions_compare_part_by_part(string a, string b, int expected) =>
        Assert.Equal(expected, Math.Sign(ComponentDownloader.CompareVersions(a, b)));

    [Fact]
    public async Task An_interrupted_download_of_the_same_version_resumes_where_it_stopped()
    {
        var artifact = _served.Zip("ai.zip", ("dalradex.exe", new string('x', 5000)));
        var dir = Path.Combine(_home, "pending-updates");
        Directory.CreateDirectory(dir);
        // This fetches the whole zip with a plain client, which is recorded as "ai.zip" with no
        // offset.
        var whole = await new HttpClient().GetByteArrayAsync(_served.Url("ai.zip"));
        // The first 100 bytes, together with a version file matching the requested 1.0.1, stand in
        // for an interrupted download.
        File.WriteAllBytes(Path.Combine(dir, "ai.zip.partial"), whole[..100]);
        File.WriteAllText(Path.Combine(dir, "ai.zip.partial.version"), "1.0.1");

        var path = await new ComponentDownloader().DownloadAndVerifyAsync(_served.Url("ai.zip"), artifact.sha256, dir, "ai.zip", "1.0.1");

        Assert.Equal(whole, File.ReadAllBytes(path!));
        // The resumed request asks from byte 100, so the server logs "ai.zip from 100".
        Assert.Contains("ai.zip from 100", _served.Requests);
        // The hash "00" cannot match, so the result is null and no partial file is left behind.
        Assert.Null(await new ComponentDownloader().DownloadAndVerifyAsync(_served.Url("ai.zip"), "00", dir, "other.zip"));
        Assert.False(File.Exists(Path.Combine(dir, "other.zip.partial")));
    }
}
