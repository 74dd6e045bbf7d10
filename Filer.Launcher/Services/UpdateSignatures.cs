using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using DesktopHost.Files;
using DesktopHost.Signatures;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Filer.Launcher.Services;

/// <summary>
/// What decides whether a signed update may be taken.
///
/// A downloaded version is not taken until its entry program was signed by one of these
/// publishers and, for a component, the signed catalog it carries vouches for its files.
///
/// <para>
/// The pins live in code, not in configuration: a single text file in the install directory must
/// not be able to vouch for a file in that directory. What is compiled in is the
/// known set (<see cref="Evlato"/>, <see cref="OpenJs"/>). A machine whose publisher changes
/// overrides them with a user file, and the override is the whole truth of that machine until it
/// is removed.
/// </para>
///
/// <para>
/// A missing refused-updates list means no version is held back, and one that cannot be read is
/// logged rather than thrown.
/// </para>
/// </summary>
public sealed class UpdateSignatures {

    /// <summary>
    /// A machine's pins rather than the compiled set: the user-file key, under the Launcher
    /// section, whose entries' Organization, Country, SerialNumber and CommonName name the
    /// publishers this machine is willing to update from. When it names any, it is the truth on
    /// this machine; removing it brings the compiled pins back.
    /// </summary>
    public const string OverrideKey = "TrustedPublishers";

    /// <summary>
    /// The sidecar file inside an UpdateComponent zip. It names every signable file
    /// in that zip and the SHA-256 of its content, so a file whose signature is missing — a DLL, a
    /// ps1, an exe not listed on its own — is caught by comparing hashes. The name is the contract
    /// between the build and our verification.
    /// </summary>
    public const string CatalogName = "filer-component.cat";

    /// <summary>
    /// The list of a slot's versions that turned out not ours to take. A later check reads it and
    /// leaves the refused version alone — an established refusal is not asked again.
    /// </summary>
    public const string RefusedFileName = "refused-updates.json";

    /// <summary>The user file's pins in place of the compiled set; null when it names none.</summary>
    private readonly IReadOnlyList<Publisher>? _override;
    private readonly ILogger _logger;

    /// <summary>
    /// The single-file signature check. Injectable so a test can decide what an archive is signed
    /// as without a real certificate.
    /// </summary>
    private readonly Func<string, IReadOnlyCollection<Publisher>, SignatureCheck> _verify;

    /// <summary>
    /// The whole-component file-set check. Injectable so a test can decide a catalog verdict
    /// without signing a catalog file.
    /// </summary>
    private readonly Func<string, string, IReadOnlyCollection<Publisher>, CatalogCheck> _verifyCatalog;

    /// <summary>
    /// Whether the verification runs at all. True everywhere a real update is taken; false only
    /// for <see cref="NotChecked(ILogger)"/>.
    /// </summary>
    private readonly bool _checks;

    private UpdateSignatures(IReadOnlyList<Publisher>? overridePins, ILogger logger,
        Func<string, IReadOnlyCollection<Publisher>, SignatureCheck>? verify = null,
        Func<string, string, IReadOnlyCollection<Publisher>, CatalogCheck>? verifyCatalog = null,
        bool checks = true) {
        // False only for NotChecked. Both Check and CheckCatalog return at once when it is false.
        _checks = checks;
        _override = overridePins;
        _logger = logger;
        // Without supplied functions, the real signature and catalog checks are used.
        _verify = verify ?? Authenticode.Verify;
        _verifyCatalog = verifyCatalog ?? FileCatalog.Verify;
    }

    /// <summary>True when a user file names the publishers — the compiled pins are not in force.</summary>
    public bool Overridden => _override is not null;

    /// <summary>
    /// The machine's pins, from the user file when it names them or from the compiled set when it
    /// does not.
    ///
    /// <para>
    /// A user file that cannot be read does not break the verification: the compiled pins apply
    /// and the warning says so.
    /// </para>
    /// </summary>
    public static UpdateSignatures Load(string filerDir, ILogger logger) {
        var userFile = LauncherConfiguration.UserFilePath(filerDir);
        if (!File.Exists(userFile)) {
            // With no user file, PinsFor gives the compiled publishers.
            return new UpdateSignatures(null, logger);
        }

        try {
            // optional: true, so a file removed between the existence check and this read gives an
            // empty section rather than an exception.
            var pins = new ConfigurationBuilder()
                .AddJsonFile(userFile, optional: true)
                .Build()
                .GetSection("Launcher")
                .GetSection(OverrideKey)
                .GetChildren()
                .Select(p => p["Organization"] is { Length: > 0 } organization
                    ? new Publisher(organization)
                        { Country = p["Country"], SerialNumber = p["SerialNumber"], CommonName = p["CommonName"] }
                    : null)
                .OfType<Publisher>()
                .ToList();
            // A file that exists but names no usable publisher leaves the compiled pins in force.
            // An empty override would trust no one.
            if (pins.Count == 0) {
                return new UpdateSignatures(null, logger);
            }
            // Logged as a warning because every update on this machine is now judged by these pins
            // alone.
            logger.LogWarning(
                "Update signatures: the pins come from {File} ({Pins}), not the compiled publishers",
                userFile, string.Join("; ", pins));

            return new UpdateSignatures(pins, logger);
        } catch (Exception ex) when (ex is InvalidDataException or FormatException or IOException) {
            // A file that cannot be read does not break the verification: the compiled pins
            // apply and the warning says so.
            logger.LogWarning(ex, "Update signatures: {File} could not be read — the compiled publishers apply", userFile);

            // Only these exception types fall back to the compiled pins. Any other exception
            // propagates out of Load.
            return new UpdateSignatures(null, logger);
        }
    }

    /// <summary>
    /// A verification that checks nothing: <see cref="CheckComponent"/> and
    /// <see cref="CheckRuntime"/> pass every archive.
    ///
    /// <para>
    /// For the paths that only measure or name. Every path that acts on a file being there asks
    /// <see cref="Load"/> instead.
    /// </para>
    /// </summary>
    internal static UpdateSignatures NotChecked(ILogger logger) =>
        new(null, logger, checks: false);

    /// <summary>
    /// A verification whose single-file and file-set checks are the supplied functions — for
    /// tests, which decide what a check says with a function rather than signing real files with
    /// a certificate.
    /// </summary>
    internal static UpdateSignatures With(ILogger logger,
        Func<string, IReadOnlyCollection<Publisher>, SignatureCheck> verify,
        IReadOnlyList<Publisher>? overridePins = null,
        Func<string, string, IReadOnlyCollection<Publisher>, CatalogCheck>? verifyCatalog = null) =>
        new(overridePins, logger, verify, verifyCatalog ?? ((_, _, _) => new CatalogCheck(CatalogVerdict.Verified)));

    /// <summary>
    /// Which program in the zip an artifact is signed over as a whole, and whether an archive
    /// without it is refused. The names are the zips' own layout: the launcher, the host, the AI
    /// worker and each runtime layer's sentinel are required; the UI's Filer.exe is not.
    /// </summary>
    internal static (string Entry, bool Required) EntryOf(string artifact) => artifact switch {
        "launcher" => ("Filer.Launcher.exe", true),
        "host" => ("filer-host.exe", true),
        "ai" => ("dalradex.exe", true),
        "ui" => ("Filer.exe", false),
        // A runtime layer archive is matched by the sentinel file it is certain to hold, so the
        // entry a signature is taken over does not depend on a string a server sends.
        "runtime:electron" => (RuntimeStores.Sentinel("electron"), true),
        "runtime:node" => (RuntimeStores.Sentinel("node"), true),
        _ => throw new ArgumentOutOfRangeException(nameof(artifact),
            artifact, "No entry program is known for this artifact"),
    };

    /// <summary>
    /// What the single-file check takes this machine's pins to be — the Node runtime archive is
    /// signed by the OpenJS Foundation, every other artifact by the compiled publisher.
    /// </summary>
    private IReadOnlyCollection<Publisher> PinsFor(string artifact) =>
        _override ?? (artifact == "runtime:node"
            ? new[] { OpenJs }
            : new[] { Evlato });

    /// <summary>
    /// Checks a downloaded UpdateComponent zip before its files may be used.
    ///
    /// <para>
    /// Two checks together. The single-file check reads the zip's main entry (see
    /// <see cref="EntryOf"/>) and refuses the archive unless its signature is trusted by the pins.
    /// The file-set check reads the catalog the build put in the zip and refuses unless the
    /// catalog check trusts it: a file whose hash differs from the catalog's fails even when the
    /// entry itself still verifies. A failure throws <see cref="UpdateSignatureRefusedException"/>
    /// and writes nothing to the slot; the caller drops the staged files.
    /// </para>
    /// </summary>
    public void CheckComponent(string zipPath, string component, string version) {
        // The order matters for the UI: a zip without Filer.exe returns early from Check without a
        // refusal, but the catalog check below still runs, so its files are still vouched for by
        // the catalog.
        Check(zipPath, component, component, version);
        CheckCatalog(zipPath, component, version);
    }

    /// <summary>
    /// Checks a downloaded runtime layer archive before it becomes a slot — the
    /// single-file check over the layer's sentinel, with the layer's runtime named in a refusal.
    /// </summary>
    public void CheckRuntime(string zipPath, string layerName, string layerId) =>
        Check(zipPath, "runtime:" + layerName, $"{layerName} runtime", layerId);

    private void Check(string zipPath, string artifact, string label, string version) {
        // NotChecked instances pass every archive without opening it.
        if (!_checks) {
            return;
        }
        var (entry, required) = EntryOf(artifact);
        // The GUID keeps concurrent checks from sharing a temp file, and the entry name at the end
        // keeps the extracted file's own name and extension on disk.
        var file = Path.Combine(Path.GetTempPath(),
            $"filer-signature-{Guid.NewGuid():N}-{entry}");
        try {
            SignatureCheck check;
            // The zip is closed before the signature check runs, so only the extracted copy is
            // open while it is verified.
            using (var zip = ZipFile.OpenRead(zipPath)) {
                var candidate = zip.GetEntry(entry);
                if (candidate is null) {
                    // An archive without an optional entry has no signable file to check; one
                    // without a required entry is refused.
                    if (!required) {
                        _logger.LogInformation(
                            "Update signatures: {Label} {Version} carries no {Entry} (an app layer) — not a signable file",
                            label, version, entry);

                        return;
                    }

                    // A missing required entry has no signature to report, so it is refused with
                    // an Invalid verdict.
                    throw new UpdateSignatureRefusedException(label, version,
                        new SignatureCheck(SignatureVerdict.Invalid), $"the zip has no {entry}");
                }
                // The target name is new for this call, so no existing file is overwritten.
                // Extracting fails rather than replacing a file.
                candidate.ExtractToFile(file);
            }

            // The pins depend on the artifact: OpenJs for the Node layer and Evlato for the rest,
            // unless a user file overrides both.
            check = _verify(file, PinsFor(artifact));
            if (!check.IsTrusted) {
                throw new UpdateSignatureRefusedException(label, version, check, entry);
            }

            _logger.LogInformation("Update signatures: {Label} {Version} {Entry} — {Check}",
                label, version, entry, check);
        } finally {
            // This runs on every exit: a refusal, a trusted entry, or a missing optional entry,
            // where no file was extracted.
            FileRetry.TryDeleteFile(file, _logger);
        }
    }

    /// <summary>
    /// Checks the catalog a zip carries — the whole-component file-set check. This
    /// extracts the zip to a per-call temp directory and refuses the version unless the catalog
    /// check trusts it. A failure throws <see cref="UpdateSignatureRefusedException"/>; the caller
    /// drops what was staged and nothing is written into a slot.
    /// </summary>
    private void CheckCatalog(string zipPath, string component, string version) {
        if (!_checks) {
            return;
        }
        var directory = Path.Combine(Path.GetTempPath(),
            $"filer-catalog-{Guid.NewGuid():N}");
        try {
            CatalogCheck catalog;
            using (var zip = ZipFile.OpenRead(zipPath)) {
                // A zip without a catalog is refused before anything is extracted, so nothing of
                // it is written to disk.
                if (zip.GetEntry(CatalogName) is null) {
                    // A missing catalog is reported as NotValidated, since no catalog check ran.
                    throw new UpdateSignatureRefusedException(component, version,
                        new CatalogCheck(CatalogVerdict.NotValidated), $"the zip has no {CatalogName}");
                }
            }

            ZipFile.ExtractToDirectory(zipPath, directory);
            // PinsFor is given the component name, which is never "runtime:node" here. Without an
            // override, the catalog must therefore trust the compiled publisher.
            catalog = _verifyCatalog(directory, Path.Combine(directory, CatalogName), PinsFor(component));
            if (!catalog.IsTrusted) {
                throw new UpdateSignatureRefusedException(component, version, catalog, CatalogName);
            }

            _logger.LogInformation("Update signatures: {Component} {Version} files — {Check}",
                component, version, catalog);
        } finally {
            // The directory exists only if extraction started. A refusal for a missing catalog
            // throws before extraction.
            if (Directory.Exists(directory)) {
                FileRetry.TryDeleteDirectory(directory, _logger);
            }
        }
    }

    /// <summary>
    /// Adds a refused (component, version) to the slot's list. A later check reads
    /// <see cref="ReadRefused(string, ILogger)"/> and leaves that version alone — settle-only.
    /// </summary>
    public static void RecordRefused(string updateRoot, string component, string version, ILogger logger) {
        // The file is rewritten whole, so every earlier entry must be read first or it would be
        // lost.
        var refused = ReadRefused(updateRoot, logger);
        // Each component keeps one refused version. A later refusal replaces the earlier one, and
        // refusing the same version twice changes nothing.
        refused[component] = version;
        try {
            Directory.CreateDirectory(updateRoot);
            AtomicFile.WriteAllText(
                Path.Combine(updateRoot, RefusedFileName),
                JsonSerializer.Serialize(refused, RefusedUpdatesJsonContext.Default.DictionaryStringString));
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            // Failing to record is only logged. The update has already been refused, and the
            // version is just checked again next time.
            logger.LogWarning(ex, "Could not record the refused {Component} {Version}", component, version);
        }
    }

    /// <summary>
    /// Reads the refused-updates list from a slot. Missing is empty — the storage absence.
    ///
    /// <para>
    /// The list is read with the same source-generated context it is written with, so the JSON
    /// shape stays consistent; a file that is not readable is logged and counts as empty.
    /// </para>
    /// </summary>
    public static Dictionary<string, string> ReadRefused(string updateRoot, ILogger logger) {
        var path = Path.Combine(updateRoot, RefusedFileName);
        // Null means the file is not there, which is the same as an empty list.
        var text = AtomicFile.ReadAllTextSharedIfExists(path);
        if (text is null) {
            return new Dictionary<string, string>();
        }
        try {
            // A file holding the JSON literal null deserializes to null and counts as empty, like
            // a missing file.
            return JsonSerializer.Deserialize(text, RefusedUpdatesJsonContext.Default.DictionaryStringString)
                ?? new Dictionary<string, string>();
        } catch (JsonException ex) {
            // An unreadable list holds nothing back, so a refused version is checked again rather
            // than skipped.
            logger.LogWarning(ex, "{File} is not readable — no version is held back", path);
            return new Dictionary<string, string>();
        }
    }

    /// <summary>
    /// The organisation that builds and signs every artifact but the Node runtime layer.
    ///
    /// <para>
    /// Both values are certificate fields; one that moves means a new certificate, and a build
    /// changes with its certificate.
    /// </para>
    /// </summary>
    public static readonly Publisher Evlato = new("EVLATO INC.") {
        Country = "KR",
        SerialNumber = "110111-5975234",
    };

    /// <summary>
    /// OpenJS Foundation — the upstream publisher that signs the Node runtime archive.
    /// </summary>
    public static readonly Publisher OpenJs = new("OpenJS Foundation") {
        Country = "US",
    };
}

/// <summary>An update that <see cref="UpdateSignatures"/> would not put in the slot.</summary>
public sealed class UpdateSignatureRefusedException : InvalidOperationException {

    /// <summary>
    /// The contract string a C# or TS side matches on instead of the message: a downloaded archive
    /// that did not verify as signed by a pinned publisher.
    /// </summary>
    public const string Code = "signature-refused";

    public UpdateSignatureRefusedException(string artifact, string version, SignatureCheck check, string detail)
        : base($"The {artifact} {version} update was refused: {detail} — {check}") {
        Artifact = artifact;
        Version = version;
        Check = check;
    }

    public UpdateSignatureRefusedException(string artifact, string version, CatalogCheck catalog, string detail)
        : base($"The {artifact} {version} update was refused: {detail} — {catalog}") {
        Artifact = artifact;
        Version = version;
        Catalog = catalog;
        // Check is never null, even for a catalog refusal, so a caller that reads only Check still
        // gets a verdict. A catalog with no signature result is reported as Invalid.
        Check = catalog.Signature ?? new SignatureCheck(SignatureVerdict.Invalid);
    }

    /// <summary>The artifact whose archive was inspected.</summary>
    public string Artifact {
        get;
    }

    /// <summary>The version that was downloaded and refused.</summary>
    public string Version {
        get;
    }

    /// <summary>The single-file check's verdict — the reason the archive is not taken.</summary>
    public SignatureCheck Check {
        get;
    }

    /// <summary>
    /// The catalog check's verdict, when the refusal came from that check rather than the
    /// single-file one.
    /// </summary>
    public CatalogCheck? Catalog {
        get;
    }
}

[JsonSerializable(typeof(Dictionary<string, string>))]
internal partial class RefusedUpdatesJsonContext : JsonSerializerContext {
}
