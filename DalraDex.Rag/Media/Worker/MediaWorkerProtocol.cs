using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalraDex.Rag.Media.Worker;

/// <summary>
/// JSON-RPC 2.0 wire contract shared by the <see cref="MediaWorkerHost"/>
/// (in-process worker body) and the <see cref="MediaWorkerClient"/>
/// (orchestrator side). A method surface for loading, transcribing,
/// cancelling and unloading plus a <c>ping</c> health check. Single
/// source of truth for the method names, params, results and error
/// codes — neither side repeats the schema, so a wire change is one
/// file edit.
/// </summary>
/// <remarks>
/// <para>
/// Record positional members (<see cref="LoadParams"/> /
/// <see cref="TranscribeParams"/> / etc.) carry the request and
/// result payloads for each method.
/// </para>
/// <para>
/// Error responses inside an otherwise-OK envelope use the server
/// range JSON-RPC standardises (-32000..-32099). Existing codes are
/// wire-stable.
/// </para>
/// </remarks>
public static class MediaWorkerProtocol
{
    /// <summary>
    /// Worker-body dispatch sentinel. <see cref="Program.Main"/> reads
    /// this as <c>args[0]</c> and hands off to
    /// <see cref="MediaWorkerHost"/>; any other argv shape falls
    /// through to the user-facing CLI / curator.
    /// </summary>
    public const string Flag = "--media-worker";

    // Method names — kept short and verb-first so log lines stay terse.
    // The client constructs requests against these constants so a typo
    // is a compile error.
    public const string Ping = "ping";
    /// <summary>
    /// These strings are the wire method names that both client and host match on. Changing one
    /// changes the protocol for both sides at once.
    /// </summary>
    public const string Load = "load";
    public const string Transcribe = "transcribe";
    public const string Cancel = "cancel";
    public const string Unload = "unload";

    // Error code reserved for "LMSupply not loaded" — surfaced when a
    // worker is asked to run a method before its asset has been loaded
    // (typical case: client raced ahead of a fresh Process.Start).
    // Inside the JSON-RPC server-error band (-32000..-32099).
    public const int NotLoaded = -32010;

    // Error code surfaced when a request is cancelled mid-flight. The
    // client maps this to <see cref="MediaCancelledException"/> so
    // callers can distinguish "user / host aborted" from "model
    // misbehaved".
    public const int Cancelled = -32011;

    /// <summary>
    /// Special transcribe path recognised by the worker as the GPU
    /// native-crash test sentinel. The file doesn't actually exist on
    /// disk; <see cref="MediaWorkerHost"/> short-circuits LMSupply and
    /// <c>Environment.FailFast</c>s so the GPU lane's per-chunk
    /// fallback can be exercised end-to-end against a real
    /// process-exit. Not a real workload — both client and host use
    /// this constant to identify the path without parsing the file's
    /// extension. The previous AV-pair shape was a deadlock that
    /// starved the worker thread without ever exiting the process
    /// (cuDNN loop spin-waits hold locks the AV handler needs).
    /// </summary>
    public const string FailFastSentinelFileName = "__filer-media-worker-failfast__.wav";

    /// <summary>
    /// True when <paramref name="path"/> resolves to the GPU
    /// fail-fast sentinel file name (case-sensitive comparison).
    /// </summary>
    public static bool IsFailFastSentinel(string path)
        => string.Equals(
            Path.GetFileName(path),
            FailFastSentinelFileName,
            StringComparison.Ordinal);

    /// <summary>
    /// Load parameters sent with the <c>load</c> method.
    /// </summary>
    /// <param name="ModelId">
    /// Model identifier or path of the transcriber to load.
    /// </param>
    /// <param name="CacheDirectory">
    /// Optional directory where model files are cached.
    /// </param>
    /// <param name="QuantizationHint">
    /// Optional hint selecting the model's quantization.
    /// </param>
    /// <param name="Provider">
    /// LMSupply execution provider id (e.g. <c>"cuda"</c>, <c>"cpu"</c>).
    /// </param>
    /// <param name="PreloadDiarization">
    /// Diarization sidecar warmup at load time. <c>true</c> primes the
    /// pyannote/sherpa pool so the first transcribe call after load
    /// doesn't eat a 25–30s cold-start tax. <c>false</c> defers warmup
    /// until the first diarize=true call within the worker.
    /// </param>
    public sealed record LoadParams(
        string ModelId,
        string? CacheDirectory,
        string? QuantizationHint,
        string? Provider,
        bool PreloadDiarization);

    /// <summary>
    /// JSON member names follow the positional parameter names, so renaming a parameter in any
    /// record here changes the wire shape.
    /// </summary>
    public sealed record LoadResult(string ModelId, bool IsGpuActive, string? Providers);

    /// <summary>
    /// RequestId is what a later cancel names to target this call. MaxSpeakers stays last with a
    /// null default so existing positional constructions still compile.
    /// </summary>
    public sealed record TranscribeParams(
        string Path,
        bool WordTimestamps,
        bool Diarize,
        string RequestId,
        int? MaxSpeakers = null);

    /// <summary>
    /// Carries only the id, which must match the RequestId sent with the transcribe being aborted.
    /// </summary>
    public sealed record CancelParams(string RequestId);

    public sealed record PingResult(int Pid, bool Loaded);
}
