using Microsoft.Extensions.Logging;

namespace DalraDex.Rag.Media;

/// <summary>
/// Runs an already-resolved <c>ffmpeg</c> executable to convert an input media file to mp3 or wav.
/// </summary>
public sealed partial class FfmpegConverter
{
    private readonly ILogger<FfmpegConverter> _logger;

    public FfmpegConverter(ILogger<FfmpegConverter> logger) => _logger = logger;

    /// <summary>The sibling output path for a conversion: same directory and base name, new extension.</summary>
    public static string OutputPathFor(string inputPath, string format)
        => Path.GetFullPath(Path.ChangeExtension(inputPath, "." + format));

    /// <summary>
    /// Converts the input file to the requested format, writing the result next to the input.
    /// </summary>
    /// <param name="ffmpegExePath">Absolute path to the ffmpeg executable.</param>
    /// <param name="inputPath">Source media file (any format ffmpeg can decode).</param>
    /// <param name="format">Output format: <c>"mp3"</c> or <c>"wav"</c>.</param>
    /// <param name="beforeReplace">
    /// Runs after conversion succeeds but before an existing output file is replaced.
    /// </param>
    /// <returns>The path of the created file.</returns>
    /// <exception cref="InvalidOperationException">ffmpeg exited with a non-zero code.</exception>
    public async Task<string> ConvertAsync(
        string ffmpegExePath,
        string inputPath,
        string format,
        CancellationToken cancellationToken,
        Func<string, CancellationToken, Task>? beforeReplace = null)
    {
        // Example: "clip.mp4" with "mp3" becomes the full path of "clip.mp3" in the same
        // directory.
        var outputPath = OutputPathFor(inputPath, format);

        // Build into a temp file, then move onto the final path, so a failed or cancelled
        // conversion never leaves the destination deleted yet unwritten.
        var parent = Path.GetDirectoryName(outputPath);
        // The prefix keeps the real extension last (".~tmp_clip.mp3"), which ffmpeg uses to pick
        // the output container. Staying in the same directory keeps the final move a rename.
        var tempPath = Path.Combine(parent, ".~tmp_" + Path.GetFileName(outputPath));

        // On failure or cancellation RunAsync has already deleted the temp file.
        await RunAsync(ffmpegExePath, FfmpegArgs.BuildConvertArgs(inputPath, tempPath, format), tempPath, cancellationToken).ConfigureAwait(false);

        // Let the caller act while the old output still exists; if it fails, the completed
        // temp file is discarded.
        if (beforeReplace is not null && File.Exists(outputPath))
        {
            try
            {
                // The old output is still in place when this runs. Without an existing output this
                // is skipped.
                await beforeReplace(outputPath, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                TryDeleteTemp(tempPath);
                throw;
            }
        }

        // Runs only after beforeReplace succeeded; overwrite replaces the previous output.
        File.Move(tempPath, outputPath, overwrite: true);

        LogConverted(_logger, inputPath, outputPath);
        return outputPath;
    }

    /// <summary>
    /// Extracts the audio of a media file to mono 16 kHz WAV for LMSupply.Transcriber.
    /// </summary>
    /// <exception cref="MediaHasNoAudioException">The file has no audio track.</exception>
    public async Task ExtractAudioAsync(
        string ffmpegExePath,
        string inputPath,
        string outputWavPath,
        CancellationToken cancellationToken)
    {
        // Writes straight to outputWavPath with no temp file. A failed run deletes that partial
        // file.
        try
        {
            await RunAsync(
                ffmpegExePath,
                FfmpegArgs.BuildExtractAudioArgs(inputPath, outputWavPath),
                outputWavPath,
                cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidOperationException ex) when (NoAudioTrack(ex.Message))
        {
            // Only failures whose message matches NoAudioTrack are rewrapped; other ffmpeg
            // failures propagate unchanged.
            throw new MediaHasNoAudioException(inputPath, ex);
        }

        LogExtracted(_logger, inputPath);
    }

    /// <summary>A silent file is a normal outcome, not ffmpeg being broken.</summary>
    internal static bool NoAudioTrack(string ffmpegFailure) =>
        ffmpegFailure.Contains("does not contain any stream", StringComparison.OrdinalIgnoreCase) ||
        ffmpegFailure.Contains("matches no streams", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads ffmpeg's stderr concurrently while it runs (a full pipe buffer blocks the process),
    /// removes the partial output if ffmpeg fails or is cancelled, and keeps only the tail of
    /// stderr for the exception message.
    /// </summary>
    private static async Task RunAsync(
        string ffmpegExePath,
        IReadOnlyList<string> args,
        string partialOutput,
        CancellationToken cancellationToken)
    {
        var psi = new System.Diagnostics.ProcessStartInfo
        {
            FileName = ffmpegExePath,
            // Argument-list form so paths are passed verbatim with no shell quoting/escaping.
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true,
        };
        foreach (var a in args)
        {
            psi.ArgumentList.Add(a);
        }

        using var process = System.Diagnostics.Process.Start(psi)
            ?? throw new InvalidOperationException("Failed to start ffmpeg process");

        var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);

        try
        {
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Kills the whole process tree. InvalidOperationException means the process had
            // already exited.
            try { process.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { /* already exited */ }

            TryDeleteTemp(partialOutput);
            throw;
        }

        var stderr = await stderrTask.ConfigureAwait(false);

        if (process.ExitCode != 0)
        {
            TryDeleteTemp(partialOutput);

            var tail = stderr;
            // Example: 2,000 characters of stderr keep only the last 500, the final lines ffmpeg
            // printed.
            if (tail.Length > 500)
            {
                tail = tail[^500..];
            }

            throw new InvalidOperationException($"ffmpeg exited with code {process.ExitCode}: {tail}");
        }
    }

    private static void TryDeleteTemp(string path)
    {
        // File.Delete does nothing when the file is absent, so this can run even if ffmpeg never
        // created it.
        try { File.Delete(path); }
        catch (IOException) { /* best-effort cleanup; never masking the original failure */ }
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Audio converted: {Input} -> {Output}")]
    private static partial void LogConverted(ILogger logger, string input, string output);

    [LoggerMessage(Level = LogLevel.Information, Message = "Audio track extracted for transcription: {Input}")]
    private static partial void LogExtracted(ILogger logger, string input);
}
