using System.Diagnostics;
using System.IO.Compression;
using Filer.Launcher.Models;
using Microsoft.Extensions.Logging;

namespace Filer.Launcher.Services;

/// <summary>What one attempt at macOS self-update came to, in a form its caller can act on and its log can speak.</summary>
/// <param name="Applied">True only when the new bundle is staged or in place.</param>
/// <param name="Status">Always set, even on success: "applied", "nothing-staged", "verification-failed", "translocated",
/// "failed", …</param>
/// <param name="Detail">Why, for anything short of success.</param>
public sealed record MacUpdateOutcome(bool Applied, string Status, string? Detail = null);

/// <summary>
/// Updates the macOS app bundle by replacing the whole bundle: the download is staged beside the running bundle,
/// its signature is verified, and it is then swapped in, with the bundle it replaces kept for a rollback.
/// </summary>
public sealed class MacBundleUpdater
{
    /// <summary>The manifest artifact for the macOS bundle.</summary>
    public const string ArtifactKey = "darwin-aarch64";

    /// <summary>The record of the bundle the running process lives in.</summary>
    private readonly BundleLayout _layout;
    /// <summary>Fetches the manifest and downloads, digest-checked, into the staging area.</summary>
    private readonly ComponentDownloader _downloader;
    /// <summary>Where the update manifest is published.</summary>
    private readonly string _manifestUrl;
    /// <summary>
    /// Proves what was staged is signed by the publisher. Null when this build cannot check it — and then nothing is
    /// staged or swapped.
    /// </summary>
    private readonly IBundleVerifier? _verifier;
    /// <summary>Records the outcome of each swap.</summary>
    private readonly ILogger _logger;
    /// <summary>
    /// The version most recently learned to fail, or null when nothing is recorded. An update to exactly that version
    /// is not offered.
    /// </summary>
    private readonly Func<string?>? _failedVersion;
    /// <summary>Performs the swap, the rollback and the recovery of an interrupted swap on disk.</summary>
    private readonly BundleSwap _swap;
    /// <summary>
    /// Extracts the staged archive into the directory given; returns a description of what was refused, or null.
    /// </summary>
    private readonly Func<string, string, CancellationToken, Task<string?>> _extract;

    public MacBundleUpdater(BundleLayout layout, ComponentDownloader downloader, string manifestUrl,
        IBundleVerifier? verifier, ILogger logger, Func<string?>? failedVersion = null,
        BundleSwap? swap = null,
        Func<string, string, CancellationToken, Task<string?>>? extract = null)
    {
        // The failed-version lookup is optional. When it is absent, no version is withheld for
        // having failed before.
        _layout = layout; _downloader = downloader; _manifestUrl = manifestUrl; _verifier = verifier; _logger = logger;
        _failedVersion = failedVersion;
        // Without an injected swap, a default BundleSwap is built here, so _swap is never null.
        _swap = swap ?? new BundleSwap(null);
        // A supplied extractor must keep the tar extractor's contract: null means the tree now
        // sits in the destination, and any string is a refusal that StageAsync returns as
        // "refused".
        _extract = extract ?? ExtractWithTarAsync;
    }

    /// <summary>
    /// A sibling of the bundle, not a child of it: a file added inside a bundle that is already <i>signed</i> breaks
    /// that bundle's code signature, so the staging area has to be beside the app, never in it.
    /// </summary>
    public string StagingDirectory => Sibling(".Filer.update");

    /// <summary>Where the bundle being replaced is kept.</summary>
    public string PreviousBundle => Sibling(".Filer.previous");

    /// <summary>
    /// The directory beside the bundle named by <paramref name="name"/>.
    /// </summary>
    /// <param name="name">The directory name.</param>
    /// <returns>The path next to the running bundle.</returns>
    private string Sibling(string name) => Path.Combine(Path.GetDirectoryName(_layout.AppRoot)!, name);

    /// <summary>
    /// Recovers a swap that was interrupted between its moves.
    /// </summary>
    /// <returns>What the swap's recovery reports.</returns>
    public bool RecoverIfInterrupted() => _swap.RecoverIfInterrupted(_layout.AppRoot, PreviousBundle);

    /// <summary>
    /// Decides, without touching the network, whether a manifest offers something this <see cref="MacBundleUpdater"/> can apply:
    /// a macOS artifact that is newer <i>and</i> is not the version already seen to fail.
    /// </summary>
    /// <param name="manifest">A parsed <see cref="UpdateManifest"/>; usually the one the feed published.</param>
    /// <returns>The offer, or null when the manifest offers this bundle nothing it may apply.</returns>
    public MacUpdateOffer? OfferIn(UpdateManifest manifest)
    {
        ComponentManifest? app = manifest.App;
        // A manifest whose app entry is missing or has a blank version offers nothing, and no
        // artifact is looked up.
        if (app is null || string.IsNullOrWhiteSpace(app.Version)) return null;
        if (!app.Artifacts.TryGetValue(ArtifactKey, out ArtifactInfo? bundle) ||
            string.IsNullOrWhiteSpace(bundle.Url) || string.IsNullOrWhiteSpace(bundle.Sha256))
        {
            return null;                 // this version has no bundle yet for this operating system
        }

        // Without an installed version there is nothing to compare with, so nothing is offered.
        if (string.IsNullOrEmpty(_layout.Version)) return null;

        // An update must be strictly newer, never merely different.
        if (ComponentDownloader.CompareVersions(app.Version, _layout.Version) <= 0) return null;

        string? failed = _failedVersion?.Invoke();
        // Only the exact version recorded as failed is withheld. A later version than the failed
        // one is offered again.
        return failed is not null && ComponentDownloader.CompareVersions(app.Version, failed) == 0 ? null : new MacUpdateOffer(app.Version, bundle);
    }

    /// <summary>
    /// Fetches the manifest and returns the offer it holds for this bundle, or null when there is none. Does not
    /// download anything; that is <see cref="StageAsync(MacUpdateOffer,CancellationToken)"/>.
    /// </summary>
    /// <param name="ct">Cancels the manifest fetch.</param>
    /// <returns>A <see cref="MacUpdateOffer"/> to stage, or null when the feed offers this bundle nothing it may apply.</returns>
    public async Task<MacUpdateOffer?> CheckAsync(CancellationToken ct = default)
    {
        UpdateManifest manifest = await _downloader.FetchManifestAsync(_manifestUrl, ct);
        return OfferIn(manifest);
    }

    /// <summary>The bundle waiting in the staging directory for the swap.</summary>
    public string StagedBundle => Path.Combine(StagingDirectory, "Next.app");

    /// <summary>
    /// Removes the bundle <see cref="SwapStaged"/> kept beside the new one.
    /// </summary>
    public void DiscardPrevious() => BundleSwap.Discard(PreviousBundle);

    /// <summary>
    /// Restores the bundle that was running, found beside the new one. The caller decides <i>whether</i>.
    /// </summary>
    public BundleSwapOutcome RollbackToPrevious() => _swap.Rollback(_layout.AppRoot, PreviousBundle);

    /// <summary>True when a previous bundle is being held.</summary>
    public bool HasPrevious => Directory.Exists(PreviousBundle);

    /// <summary>True when a bundle has been staged and verified and is waiting for the swap.</summary>
    public bool HasStaged => Directory.Exists(StagedBundle);

    /// <summary>
    /// Downloads, unpacks and verifies the offered bundle into the staging directory, ready for the swap.
    /// </summary>
    /// <param name="offer">The offer returned by <see cref="CheckAsync"/>.</param>
    /// <param name="ct">Cancels both the download and the archive check.</param>
    public async Task<MacUpdateOutcome> StageAsync(MacUpdateOffer offer, CancellationToken ct = default)
    {
        // The refusal comes before the staging directory is deleted, so a translocated run or one
        // without a verifier leaves an earlier staging directory as it was.
        MacUpdateOutcome? refusal = Refusal();
        if (refusal is not null) return refusal;

        // A version that is not plain is not used to name the download.
        if (!BundleLayout.IsPlainVersion(offer.Version))
        {
            return new MacUpdateOutcome(false, "refused",
                $"the offered version '{offer.Version}' is not a plain version");
        }

        // Anything left from an earlier attempt is rebuilt: a clean directory is the destination, not a cache.
        if (Directory.Exists(StagingDirectory)) Directory.Delete(StagingDirectory, recursive: true);
        // A fresh empty directory is required: the download, the unpacked tree and Next.app are
        // all created in it.
        Directory.CreateDirectory(StagingDirectory);

        // Kept when — and only when — the bundle was staged and verified, so a failure anywhere below does not leave
        // a staging directory holding a copy of the application.
        bool staged = false;
        // Every return inside this block passes through the finally, so each early refusal also
        // discards the staging directory.
        try
        {
            string? tarball = await _downloader.DownloadAndVerifyAsync(
                offer.Artifact.Url, offer.Artifact.Sha256, StagingDirectory,
                $"Filer-{offer.Version}.app.tar.gz", offer.Version, ct: ct);
            // A null result from the downloader is treated as a digest mismatch, and the finally
            // removes whatever was written.
            if (tarball is null) return new MacUpdateOutcome(false, "download-failed", "the download did not match its SHA-256");

            // The listing is checked whole before a single member is unpacked.
            string unpacked = Path.Combine(StagingDirectory, "unpacked");
            string? extractRefusal = await _extract(tarball, unpacked, ct);
            if (extractRefusal is not null) return new MacUpdateOutcome(false, "refused", extractRefusal);

            // Only the top level of the unpacked tree is searched. Exactly one .app is required
            // here whichever extractor ran, not only when the listing check did.
            string[] bundles = Directory.GetDirectories(unpacked, "*.app");
            if (bundles.Length != 1)
            {
                return new MacUpdateOutcome(false, "refused",
                    $"the archive holds {bundles.Length} application bundles, not one");
            }
            // The bundle is renamed to Next.app, so the swap and HasStaged never depend on the
            // name inside the archive.
            Directory.Move(bundles[0], StagedBundle);
            // Once this and the next line have run, the staging directory holds only Next.app.
            File.Delete(tarball);
            Directory.Delete(unpacked, recursive: true);

            // Trust boundary: a failed verification discards what was unpacked (the finally below takes it back).
            string? verdict = _verifier!.Verify(StagedBundle);
            if (verdict is not null) return new MacUpdateOutcome(false, "verification-failed", verdict);
            // Set only after the verdict, so the finally keeps the directory only for a verified
            // bundle.
            staged = true;
            return new MacUpdateOutcome(true, "staged");
        }
        finally
        {
            if (!staged) DiscardStaging();
        }
    }

    /// <summary>
    /// Moves the bundle <see cref="StageAsync(MacUpdateOffer,CancellationToken)"/> left waiting into place. No process is
    /// killed: the running copy keeps running until <see cref="ScheduleRelaunch"/> starts the new one. The bundle it
    /// replaces is kept as <see cref="PreviousBundle"/>.
    /// </summary>
    public MacUpdateOutcome SwapStaged()
    {
        // Checked again here as well as in StageAsync, because a bundle may have been staged by an
        // earlier run under different conditions.
        MacUpdateOutcome? refusal = Refusal();
        if (refusal is not null) return refusal;
        if (!HasStaged)
            return new MacUpdateOutcome(false, "nothing-staged", "no downloaded bundle is waiting");

        // The verifier is handed to the swap as well, so the staged bundle can be checked again at
        // swap time rather than trusted from staging.
        BundleSwapOutcome outcome = _swap.Apply(_layout.AppRoot, StagedBundle, PreviousBundle, _verifier!.Verify);
        _logger.LogInformation("Bundle swap: {Result} {Detail}", outcome.Result, outcome.Detail);
        if (outcome.Succeeded)
        {
            // After a successful swap the staged copy is no longer needed. The replaced bundle
            // stays at PreviousBundle.
            DiscardStaging();
            return new MacUpdateOutcome(true, "applied");
        }

        // A bundle that failed verification is never kept.
        if (outcome.Result == BundleSwapResult.VerificationFailed) DiscardStaging();

        // Any swap result other than the two named ones reports plain "failed", with the swap's
        // detail passed through.
        return new MacUpdateOutcome(false, outcome.Result switch
        {
            BundleSwapResult.VerificationFailed => "verification-failed",
            BundleSwapResult.FailedNotRestored => "failed-not-restored",
            _ => "failed",
        }, outcome.Detail);
    }

    /// <summary>Refuses when the app runs translocated or when no verifier is available; null when it may proceed.</summary>
    /// <returns>The refused <see cref="MacUpdateOutcome"/> to return, or null when the operation may proceed.</returns>
    private MacUpdateOutcome? Refusal()
    {
        if (BundleLayout.IsTranslocated(_layout.AppRoot))
            return new MacUpdateOutcome(false, "translocated",
                "Filer runs from the place it was downloaded to; move it to Applications first.");

        // Without a verifier an update would be staged and swapped in with nothing proven about it.
        if (_verifier is null)
            return new MacUpdateOutcome(false, "verification-unavailable",
                "this build cannot check a downloaded bundle's signature, so it installs none");

        return null;
    }

    /// <summary>
    /// Removes the staging directory; best-effort.
    /// </summary>
    private void DiscardStaging()
    {
        // Best effort: only IOException is swallowed, a leftover directory leaves the chosen
        // outcome unchanged, and the next StageAsync deletes it anyway.
        try
        {
            if (Directory.Exists(StagingDirectory)) Directory.Delete(StagingDirectory, recursive: true);
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// Refuses an archive listing carrying anything but one application bundle: an absolute or escaping path, an item
    /// outside a <c>.app</c>, more than one top-level item, or Finder metadata. Nothing is written.
    /// </summary>
    /// <param name="entries">The archive's member names, in the order the listing produced them.</param>
    /// <returns>A description of what was refused, or null when the listing is admitted.</returns>
    public static string? RefuseListing(IEnumerable<string> entries)
    {
        // Holds the first top-level name seen. Every later entry must share it.
        string? root = null;
        int accepted = 0;
        foreach (string raw in entries)
        {
            // Backslashes are treated as separators too, so "Filer.app\..\escape" is refused like its '/' form.
            string entry = raw.Replace('\\', '/');
            // Skips the empty string that splitting tar's output leaves after the trailing
            // newline, along with any blank line.
            if (entry.Length == 0) continue;
            // Only non-empty entries count, so a listing made only of blank lines is refused as
            // empty.
            accepted++;

            // For example, "Filer.app/../x" splits into "Filer.app", "..", "x" and is refused.
            // "Filer.app/a..b" is admitted, because only a whole ".." component counts.
            if (entry.StartsWith('/') || entry.Split('/').Contains(".."))
                return "an archive entry escapes its folder: " + raw;

            // The component at the top — the only one that can be the application bundle.
            string top = entry.Split('/')[0];
            // The comparison is ordinal, so "Filer.APP" is refused, and so is "./Filer.app", whose
            // top component is ".".
            if (!top.EndsWith(".app", StringComparison.Ordinal))
                return "an archive entry is outside the application bundle: " + raw;
            if (root is not null && top != root)
                return "the archive holds more than one top-level item";
            root = top;

            // Trimming the trailing '/' makes a directory entry such as "Filer.app/Contents/"
            // yield "Contents". It also means "._Filer.app/", which passes the .app test, is
            // caught by its own name here.
            string[] parts = entry.TrimEnd('/').Split('/');
            string name = parts[^1];
            if (name.StartsWith("._", StringComparison.Ordinal) || name == ".DS_Store")
                return "the archive carries Finder metadata: " + raw;
        }

        return accepted == 0 ? "the archive is empty" : null;
    }

    /// <summary>
    /// Lists the archive with <c>tar</c>, checks the listing, and only then unpacks it.
    /// </summary>
    /// <param name="archive">Path to the downloaded <c>.tar.gz</c> to inspect and unpack.</param>
    /// <param name="destination">Directory that will hold the unpacked tree after a successful run.</param>
    /// <param name="ct">Cancels the <c>tar</c> subprocesses.</param>
    /// <returns>A description of what was refused, or null when the listing is admitted and the unpacking ran.</returns>
    private static async Task<string?> ExtractWithTarAsync(string archive, string destination, CancellationToken ct)
    {
        (int status, string describing) = await RunTarAsync(["-tzf", archive], ct);
        // On failure RunTarAsync returns standard error, so tar's own message becomes the refusal
        // text.
        if (status != 0) return $"the archive could not be read: {describing.Trim()}";

        // The -t output lists one member per line, split on '\n' to match the newline tar writes.
        string? refusal = RefuseListing(describing.Split('\n'));
        if (refusal is not null) return refusal;

        // tar -C needs the destination to exist before it changes into it.
        Directory.CreateDirectory(destination);
        (status, describing) = await RunTarAsync(["-xzf", archive, "-C", destination], ct);
        return status == 0 ? null : $"the archive could not be unpacked: {describing.Trim()}";
    }

    /// <summary>
    /// Runs <c>/usr/bin/tar</c> with its arguments passed as a vector, never parsed by a shell.
    /// </summary>
    /// <param name="args">The <c>tar</c> arguments, one element each.</param>
    /// <param name="ct">Cancels the reads and the wait for exit.</param>
    /// <returns>The exit status, and the standard output on success or the standard error otherwise.</returns>
    private static async Task<(int Status, string Output)> RunTarAsync(string[] args, CancellationToken ct)
    {
        // An absolute path, so no PATH lookup decides which tar runs.
        ProcessStartInfo start = new("/usr/bin/tar") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        // Each element reaches tar as one argument, so an archive path with spaces or quotes stays
        // intact.
        foreach (string argument in args) start.ArgumentList.Add(argument);

        using Process tar = Process.Start(start)!;
        // Both streams are drained before the status is read back — reading one to its end while the other's pipe
        // fills is the standard way to deadlock a child.
        Task<string> describing = tar.StandardError.ReadToEndAsync(ct);
        // Both reads are started before the wait, so neither pipe can fill while the child blocks
        // on it.
        Task<string> output = tar.StandardOutput.ReadToEndAsync(ct);
        await tar.WaitForExitAsync(ct);

        // Only one of the two captured streams is returned, chosen by the exit status.
        return (tar.ExitCode, tar.ExitCode == 0 ? await output : await describing);
    }

    /// <summary>
    /// Opens <paramref name="appRoot"/> again after a short delay, from a shell started for that purpose.
    /// </summary>
    /// <param name="appRoot">Path of the bundle to open.</param>
    public static void ScheduleRelaunch(string appRoot)
    {
        // The delay is in seconds, passed to sleep. The current process has about that long to
        // exit before open runs.
        const int Delay = 2;
        ProcessStartInfo start = new("/bin/sh") { UseShellExecute = false };
        // The path is passed as $0 instead of being placed in the script text, so a path with
        // spaces or quotes is never parsed as shell syntax. exec replaces the shell with open.
        foreach (string argument in new[] { "-c", $"sleep {Delay}; exec /usr/bin/open \"$0\"", appRoot })
            start.ArgumentList.Add(argument);
        // The method returns without waiting, so the caller may exit while the shell sleeps.
        Process.Start(start);
    }
}
