using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace DalraDex.Mcp.Versions;

/// <summary>
/// Drives the bundled <c>oops</c> CLI — DalraDex's git-style
/// version store for single files. It shells out rather than linking: <c>oops</c>
/// is a Go binary, it is the canonical implementation (<c>docs/design/FILE-VERSIONING.md</c>),
/// and subprocess-over-HTTP-JSON stays cheap at the volumes this store sees.
///
/// <para>Every call passes <c>--json</c> and a <b>per-user</b> <c>--store</c>, so
/// Filer never inherits a store discovered in an arbitrary working directory and
/// concurrent Claude threads queue inside one file-lock, with no daemon.</para>
/// </summary>
public sealed partial class FileVersionService
{
    /// <summary>
    /// Generous for a file that changed behind our back many times over: an
    /// inherited history is expanded for everyone, because no client can
    /// reconstruct a delta chain from the middle (<c>FILE-VERSIONING.md</c>).
    /// </summary>
    public static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Reply property names are matched case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// The process launch is a delegate so the internal constructor can swap it. The public
    /// constructor always uses RunAsync.
    /// </summary>
    internal delegate Task<OopsResult> Runner(ProcessStartInfo psi, CancellationToken ct);

    /// <summary>
    /// Null means no engine. IsAvailable is false and every call throws "unavailable".
    /// </summary>
    private readonly string? _binary;
    private readonly Runner _run;
    private readonly ILogger<FileVersionService> _logger;

    /// <summary>
    /// A folder's own version store — Filer's explicit root, never discovered.
    /// This must agree with <see cref="StoreForFile"/> below: the file tree's
    /// manual <c>POST /v1/files/versions</c> scopes to this, and a mismatch
    /// silently minted a second, empty history.
    /// </summary>
    public static string StoreFor(string folder) => Path.Combine(folder, ".filer", "versions");

    /// <summary>
    /// The store for <paramref name="filePath"/>.
    /// The file is saved into the repository whose <c>.filer/</c> the file itself
    /// belongs to, not one shared per <i>drive</i>: a project under
    /// <c>D:\work\git\oops\.filer</c> versions to <c>...\.filer\versions</c>, and
    /// a sibling under <c>D:\work\git\other\.filer</c> versions to its own. One
    /// drive-wide store had nothing to carry indexed history <i>across</i>, which
    /// meant every server rescanned alone from zero.
    /// <para>
    /// The walk runs <b>upward</b> from the file: the nearest ancestor holding a
    /// <c>.filer/</c> wins. That is <c>oops</c>' own rule and fs-store's
    /// (<c>findParent</c>) — nested repositories under a home directory must win
    /// by proximity, and a downward scan would instead find a surprise checkout
    /// lower in the tree and version the file outside the repository holding it.
    /// </para>
    /// <para>
    /// A file with no repository at all — <c>C:\Users\someone\Downloads\x.pdf</c> —
    /// and the marker must not be the <b>home</b> <c>.filer/</c>, which is the
    /// agent profile feeding the capability surface,
    /// not a folder this user chose to watch. Those fall back to the per-user
    /// store, exactly as before, so an un-marked import is never filed away in a
    /// folder its owner did not know Filer was writing into.
    /// </para>
    /// </summary>
    public static string StoreForFile(string filePath, string profileHome)
    {
        // The profile itself holds no service state in .filer/ — it is a skill
        // and agent-memory home (profile-first doctrine) — and neither is the
        // per-user store's own parent. Neither is a repository.
        var notARepo = new[]
        {
            Path.GetFullPath(profileHome),
            Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".filer")),
        };

        // Starts at the file's own folder and climbs until GetDirectoryName returns null or empty
        // at the root.
        for (var dir = Path.GetDirectoryName(Path.GetFullPath(filePath)); !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir))
        {
            var marker = Path.Combine(dir, ".filer");
            // The excluded paths are compared case-insensitively and without a trailing separator.
            // A .filer in the profile home or the user's home is passed over, and the walk keeps
            // climbing.
            if (Directory.Exists(marker) && !notARepo.Any(p =>
                    string.Equals(p.TrimEnd(Path.DirectorySeparatorChar), marker, StringComparison.OrdinalIgnoreCase)))
            {
                // The nearest qualifying ancestor wins, and no folder above it is checked.
                return StoreFor(dir);
            }
        }

        // Reached only when no ancestor holds a qualifying .filer folder.
        return Path.Combine(profileHome, "versions");
    }

    public FileVersionService(OopsBinary binary, ILogger<FileVersionService> logger)
        : this(binary.Path, RunAsync, logger)
    { }

    internal FileVersionService(string binaryPath, Runner run, ILogger<FileVersionService> logger)
    {
        _binary = binaryPath;
        _run = run;
        _logger = logger;
    }

    /// <summary>
    /// Whether the engine will answer — the installer normally ships it, but a
    /// build without it must not fail outright (FILE-VERSIONING.md). Callers
    /// that need history should check this and say so, not surface a bare error.
    /// </summary>
    public bool IsAvailable => _binary is not null;

    /// <summary>Records a version of <paramref name="path"/>.</summary>
    public async Task<FileVersion> SaveAsync(string store, string path, bool auto,
        string actor, IReadOnlyDictionary<string, string>? meta = null,
        string? label = null, CancellationToken ct = default)
    {
        // Argument order is "save", path, optional label, "--auto", "--actor", then one "--meta
        // k=v" per pair. The capacity of 2 is only an initial size.
        var args = new List<string>(2) { "save", path };
        if (!string.IsNullOrWhiteSpace(label)) args.Add(label!);
        if (auto) args.Add("--auto");
        args.AddRange(["--actor", actor]);

        foreach (var (k, v) in meta ?? new Dictionary<string, string>())
        {
            // The meta {session: s1} becomes "--meta session=s1".
            args.AddRange(["--meta", k + "=" + v]);
        }

        var reply = await CallAsync<SaveReply>(store, args, ct);

        // A zero exit without a version in the reply is treated as a failure, "bad_reply".
        return reply.Version ?? throw new FileVersionException("bad_reply", "oops saved no version.");
    }

    /// <summary>Like <see cref="SaveAsync"/> but whether a new commit was made (<c>Saved</c>, since oops v0.16).</summary>
    public async Task<(FileVersion Version, bool Saved)> SaveReportingAsync(string store,
        string path, bool auto, string actor, IReadOnlyDictionary<string, string>? meta = null,
        string? label = null, CancellationToken ct = default)
    {
        var args = new List<string>(2) { "save", path };
        if (!string.IsNullOrWhiteSpace(label)) args.Add(label!);
        if (auto) args.Add("--auto");
        args.AddRange(["--actor", actor]);

        foreach (var (k, v) in meta ?? new Dictionary<string, string>())
        {
            args.AddRange(["--meta", k + "=" + v]);
        }

        var reply = await CallAsync<SaveReply>(store, args, ct);

        return reply.Version is { } version
            ? (version, reply.Saved != false)
            : throw new FileVersionException("bad_reply", "oops saved no version.");
    }

    /// <summary>Newest first.</summary>
    public async Task<IReadOnlyList<FileVersion>> HistoryAsync(string store, string path,
        CancellationToken ct = default)
    {
        try
        {
            var reply = await CallAsync<HistoryReply>(store,
                ["history", path], ct);

            // A reply with no versions array answers empty, the same as an untracked path.
            return reply.Versions ?? [];
        }
        // "Untracked" is a normal, common answer ("is this DOCX versioned?"
        // → no), so it answers with an empty history.
        catch (FileVersionException ex) when (ex.Code == "not_tracked")
        {
            // Only not_tracked is turned into an empty history. Every other failure still throws.
            return [];
        }
    }

    /// <summary>
    /// Same history, scoped to versions whose manifest meta contains every
    /// pair in <paramref name="where"/> — the generalization missing since
    /// v0.11. Like the overload above, an untracked path
    /// answers with an empty history.
    /// </summary>
    public async Task<IReadOnlyList<FileVersion>> HistoryAsync(string store, string path,
        IReadOnlyDictionary<string, string> where, CancellationToken ct = default)
    {
        var args = new List<string>(2) { "history", path };
        foreach (var (k, v) in where)
        {
            // Each pair becomes its own "--where", for example "--where turn=t1 --where
            // tool=edit".
            args.AddRange(["--where", k + "=" + v]);
        }

        try
        {
            var reply = await CallAsync<HistoryReply>(store, args, ct);
            return reply.Versions ?? [];
        }
        catch (FileVersionException ex) when (ex.Code == "not_tracked")
        {
            return [];
        }
    }

    /// <summary>
    /// Every path this store tracks (<c>oops files</c>, v0.11) — a
    /// tracked file <i>is</i> a museum piece, including a source version a
    /// refinement has come to mirror, and the tree must know that once, not
    /// re-derive it per caller. One subprocess round-trip instead of one per
    /// file. Strict: throws <c>not_tracked</c>, so a
    /// caller can tell "nothing here" from "no such store".
    /// </summary>
    public async Task<IReadOnlyList<VersionedFile>> FilesAsync(string store, CancellationToken ct = default)
    {
        // not_tracked is deliberately not caught here, unlike HistoryAsync.
        var reply = await CallAsync<FilesReply>(store, ["files"], ct);
        return reply.Files ?? [];
    }

    public async Task<FileDiff> DiffAsync(string store, string path, int from, int? to = null, CancellationToken ct = default)
    {
        // Invariant culture keeps version numbers as plain digits, as in "changes a.txt 3 5". With
        // no "to", only "from" is passed.
        var args = new List<string>(3) { "changes", path, from.ToString(CultureInfo.InvariantCulture) };
        if (to is { } t) args.Add(t.ToString(CultureInfo.InvariantCulture));
        return await CallAsync<FileDiff>(store, args, ct);
    }

    public Task<RestoreReply> RestoreAsync(string store, string path, int version, CancellationToken ct = default) =>
        CallAsync<RestoreReply>(store, ["back", path, version.ToString(CultureInfo.InvariantCulture)], ct);

    /// <summary>Stamps meta on the version a path is at (<c>oops tag</c>, v0.11).</summary>
    public async Task<FileVersion> TagAsync(string store, string path,
        IReadOnlyDictionary<string, string> meta, CancellationToken ct = default)
    {
        var args = new List<string>(2) { "tag", path };
        foreach (var (k, v) in meta)
        {
            args.AddRange(["--meta", k + "=" + v]);
        }

        var reply = await CallAsync<TagReply>(store, args, ct);
        return reply.Version ?? throw new FileVersionException("bad_reply", "oops tagged no version.");
    }

    /// <summary>
    /// Where a manifest key/value pair matches, across all files (<c>oops find</c>, v0.11).
    /// A pending value (the empty string) matches a meta that was never set — <c>label=</c> finds unfinished work.
    /// </summary>
    public async Task<IReadOnlyList<VersionMatch>> FindAsync(string store, string key, string value,
        CancellationToken ct = default)
    {
        // A single key/value pair, matched across every file in the store.
        var reply = await CallAsync<FindReply>(store, ["find", "--where", key + "=" + value], ct);
        return reply.Matches ?? [];
    }

    /// <summary>All files at the version carrying a manifest key/value pair — back as a unit (<c>oops rewind</c>, v0.11).</summary>
    public Task<RewindReply> RewindAsync(string store, string key, string value,
        CancellationToken ct = default) =>
        CallAsync<RewindReply>(store, ["rewind", "--where", key + "=" + value], ct);

    /// <summary>Trims old versions; recent ones onto source versions survive automatically (<c>oops prune</c>, v0.11).</summary>
    public Task<PruneReply> PruneAsync(string store, string maxAge, string maxSize,
        CancellationToken ct = default) =>
        CallAsync<PruneReply>(store, ["prune", "--max-age", maxAge, "--max-size", maxSize], ct);

    private async Task<T> CallAsync<T>(string store, List<string> args, CancellationToken ct)
    {
        // Checked before any process is started.
        if (_binary is null)
        {
            throw new FileVersionException("unavailable",
                "File versioning is not available: its engine is not installed with Filer.");
        }

        // Redirected output and a custom Environment both require UseShellExecute to be false.
        var psi = new ProcessStartInfo(_binary)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };

        foreach (var arg in args)
        {
            // ArgumentList passes each element as one argument, so paths with spaces reach oops
            // whole.
            psi.ArgumentList.Add(arg);
        }

        // Appended last so no caller-supplied "--json" can shadow it.
        psi.ArgumentList.Add("--json");
        // The store is always explicit, so oops never falls back to finding one from the working
        // directory.
        psi.ArgumentList.Add("--store");
        psi.ArgumentList.Add(store);

        // Never let oops fork its own background update check from inside Filer.
        psi.Environment["OOPS_NO_UPDATE"] = "1";

        // Either the caller's token or the 60-second limit cancels the run.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(CallTimeout);

        OopsResult result;
        // Only the timeout becomes "timeout". A cancellation by the caller's own token is rethrown
        // unchanged.
        try
        {
            result = await _run(psi, timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // Named — not left to escape as a bare cancellation an endpoint
            // swallows into an unexplained 502.
            throw new FileVersionException(
                "timeout",
                $"File versioning did not answer within {CallTimeout.TotalSeconds:0} seconds.",
                ex);
        }

        // On a nonzero exit, the code and message come from the JSON on stdout. Stderr is used
        // only in the log, and only when there is no JSON.
        if (result.ExitCode != 0)
        {
            var err = TryRead<ErrorReply>(result.Stdout)?.Error;
            // not_tracked is a NORMAL answer to "is this versioned?", not a
            // failure — logging it as one filled the log with false alarms.
            if (err?.Code != "not_tracked")
            {
                // args[0] is the subcommand, such as "save" or "history".
                LogOopsFailed(_logger, args[0], result.ExitCode, err?.Code ?? "-",
                    err?.Message ?? result.Stderr.Trim());
            }

            // Without a readable error body, the code is "failed" and the message names the
            // subcommand and exit code.
            throw new FileVersionException(
                err?.Code ?? "failed",
                err?.Message ?? $"oops {args[0]} failed (exit {result.ExitCode}).");
        }

        // A command that succeeds has, by contract, written its answer.
        return TryRead<T>(result.Stdout)
            ?? throw new FileVersionException("bad_reply", $"oops {args[0]} answered no JSON.");
    }

    private static T? TryRead<T>(string json)
    {
        // Empty output and malformed JSON both read as default, which CallAsync turns into
        // "bad_reply".
        if (string.IsNullOrWhiteSpace(json))
        {
            return default;
        }

        try
        {
            return JsonSerializer.Deserialize<T>(json, Json);
        }
        catch (JsonException)
        {
            return default;
        }
    }

    private static async Task<OopsResult> RunAsync(ProcessStartInfo psi, CancellationToken ct)
    {
        using var process = Process.Start(psi)
            ?? throw new FileVersionException("failed", "The file-versioning engine could not be started.");

        // Both pipes are drained before waiting, so a child that fills one pipe cannot stall while
        // we wait for it to exit.
        var stdout = process.StandardOutput.ReadToEndAsync(ct);
        var stderr = process.StandardError.ReadToEndAsync(ct);

        try
        {
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The whole process tree is killed on cancellation or timeout before rethrowing, so no
            // oops child keeps running.
            process.Kill(entireProcessTree: true);
            throw;
        }

        // The output tasks are awaited only after exit, once the streams have ended.
        return new OopsResult(process.ExitCode, await stdout.ConfigureAwait(false), await stderr.ConfigureAwait(false));
    }

    internal sealed record OopsResult(int ExitCode, string Stdout, string Stderr);

    /// <summary>
    /// Saved defaults to null, so a reply without a "saved" field still deserializes.
    /// </summary>
    private sealed record SaveReply(
        [property: JsonPropertyName("version")] FileVersion Version,
        [property: JsonPropertyName("saved")] bool? Saved = null);

    private sealed record HistoryReply([property: JsonPropertyName("versions")] IReadOnlyList<FileVersion> Versions);

    private sealed record TagReply([property: JsonPropertyName("version")] FileVersion Version);

    private sealed record FindReply([property: JsonPropertyName("matches")] IReadOnlyList<VersionMatch> Matches);

    private sealed record FilesReply([property: JsonPropertyName("files")] IReadOnlyList<VersionedFile> Files);

    /// <summary>
    /// Reads a reply shaped as {"error":{"code":"...","message":"..."}}.
    /// </summary>
    private sealed record ErrorReply([property: JsonPropertyName("error")] ErrorBody Error);

    private sealed record ErrorBody(
        [property: JsonPropertyName("code")] string Code,
        [property: JsonPropertyName("message")] string Message);

    // A `versions` invocation failed for a reason other than
    // not_tracked. The engine's code and message are logged so the failure can
    // be diagnosed from the log instead of being reproduced by hand.
    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "FILE-VERSIONS-1: oops {Command} exited {ExitCode} ({Code}): {Message}")]
    private static partial void LogOopsFailed(ILogger logger, string command, int exitCode, string code, string message);

}
