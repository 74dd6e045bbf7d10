using System.Globalization;
using System.Text;
using Microsoft.Extensions.Logging;

namespace DalraDex.Rag.Media;

/// <summary>The outcome of a media operation: the file it produced, or an actionable error.</summary>
public sealed class MediaOperationResult
{
    public bool Success { get; init; }
    public string? OutputPath { get; init; }
    public string? Error { get; init; }
}

/// <summary>
/// The media jobs the host's tools run on the built-in runtime: converting audio (or a video's sound)
/// with the provisioned ffmpeg, and transcribing speech to a WebVTT file next to the source through the
/// transcription worker.
/// </summary>
public sealed partial class MediaService
{
    /// <summary>
    /// Both operations return this same text when their runtime is missing.
    /// </summary>
    internal const string NotInstalledError =
        "The media runtime is not installed yet. Install it from Settings > Media Processing.";

    private readonly FfmpegProvisioner _ffmpeg;
    private readonly FfmpegConverter _converter;
    private readonly TranscriptionService _transcription;
    private readonly ILogger<MediaService> _logger;

    public MediaService(FfmpegProvisioner ffmpeg, FfmpegConverter converter, TranscriptionService transcription, ILogger<MediaService> logger)
    {
        _ffmpeg = ffmpeg;
        _converter = converter;
        _transcription = transcription;
        _logger = logger;
    }

    /// <summary>
    /// Converts <paramref name="filePath"/> to <paramref name="format"/> (mp3 or wav) next to it;
    /// <paramref name="beforeReplace"/> runs before an existing output is replaced.
    /// </summary>
    public async Task<MediaOperationResult> ConvertAudioAsync(string filePath, string format, CancellationToken cancellationToken, Func<string, CancellationToken, Task>? beforeReplace = null)
    {
        // Normalizes the requested format: " .MP3" becomes "mp3".
        format = format.Trim().TrimStart('.').ToLowerInvariant();
        // A missing file is reported before an unsupported format, and both before a missing
        // ffmpeg.
        if (Refusal(filePath) is { } refused)
            return refused;
        if (!FfmpegArgs.SupportedFormats.Contains(format))
            return Failed($"Unsupported target format '{format}'. Supported: {string.Join(", ", FfmpegArgs.SupportedFormats)}.");
        if (!_ffmpeg.IsInstalled)
            return Failed(NotInstalledError);

        try
        {
            var output = await _converter.ConvertAsync(_ffmpeg.FfmpegExePath, filePath, format, cancellationToken, beforeReplace).ConfigureAwait(false);
            return new MediaOperationResult { Success = true, OutputPath = output };
        }
        catch (Exception ex) when (ex is InvalidOperationException or Services.PreReplaceVersionException)
        {
            LogFailed(_logger, "convert", filePath, ex);
            return Failed(ex.Message);
        }
    }

    /// <summary>
    /// Transcribes <paramref name="filePath"/> to <c>&lt;stem&gt;.vtt</c> next to it (written through
    /// <c>&lt;stem&gt;.vtt.tmp</c>). <paramref name="maxSpeakers"/> bounds the speaker labels when known.
    /// </summary>
    public async Task<MediaOperationResult> TranscribeToVttAsync(string filePath, int? maxSpeakers, CancellationToken cancellationToken)
    {
        if (Refusal(filePath) is { } refused)
            return refused;
        // Needs both pieces: ffmpeg to extract the audio and the transcription worker to read it.
        if (!_ffmpeg.IsInstalled || _transcription.State != MediaRuntimeState.Installed)
            return Failed(NotInstalledError);

        // A fresh GUID per call, so concurrent transcriptions never share a temp WAV.
        var wav = Path.Combine(Path.GetTempPath(), $"filer-transcribe-{Guid.NewGuid():N}.wav");
        // Example: "clips/talk.mp4" becomes the absolute path ending in "clips/talk.vtt".
        var output = Path.GetFullPath(Path.ChangeExtension(filePath, ".vtt"));
        var temp = output + ".tmp";
        try
        {
            await _converter.ExtractAudioAsync(_ffmpeg.FfmpegExePath, filePath, wav, cancellationToken).ConfigureAwait(false);
            var result = await _transcription.TranscribeAsync(wav, maxSpeakers, cancellationToken).ConfigureAwait(false);
            // Written to .tmp first and then moved, so an existing .vtt is only replaced by a
            // complete file.
            await File.WriteAllTextAsync(temp, ToWebVtt(result), cancellationToken).ConfigureAwait(false);
            File.Move(temp, output, overwrite: true);
            return new MediaOperationResult { Success = true, OutputPath = output };
        }
        catch (MediaHasNoAudioException)
        {
            // Reported to the user without logging, since having no audio is a property of the
            // input, not a failure.
            return Failed($"'{Path.GetFileName(filePath)}' has no audio to transcribe.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or Worker.MediaWorkerCrashedException or Processes.JsonRpcException)
        {
            LogFailed(_logger, "transcribe", filePath, ex);
            return Failed(ex.Message);
        }
        finally
        {
            // Runs on every exit. After a successful move the .tmp no longer exists, and deleting
            // a missing file does not throw.
            TryDelete(wav);
            TryDelete(temp);
        }
    }

    /// <summary>The transcription as WebVTT: one cue per segment, with a voice tag when the speaker is known.</summary>
    internal static string ToWebVtt(LMSupply.Transcriber.TranscriptionResult result)
    {
        var vtt = new StringBuilder("WEBVTT\n\n");
        // With no segments, the whole text becomes one cue from 0 to the full duration.
        var segments = result.Segments.Count > 0
            ? result.Segments
            : [new LMSupply.Transcriber.TranscriptionSegment { Start = 0, End = result.DurationSeconds, Text = result.Text }];
        foreach (var segment in segments)
        {
            vtt.Append(Timestamp(segment.Start)).Append(" --> ").Append(Timestamp(segment.End)).Append('\n');
            // Adds a WebVTT voice tag only when the speaker is known.
            if (!string.IsNullOrEmpty(segment.Speaker))
                vtt.Append("<v ").Append(segment.Speaker).Append('>');
            // The blank line ends the cue, as WebVTT requires.
            vtt.Append(segment.Text.Trim()).Append("\n\n");
        }
        return vtt.ToString();
    }

    private static string Timestamp(double seconds)
        => TimeSpan.FromSeconds(Math.Max(0, seconds)).ToString(@"hh\:mm\:ss\.fff", CultureInfo.InvariantCulture);

    private static MediaOperationResult? Refusal(string filePath)
        => File.Exists(filePath) ? null : Failed($"File not found: {filePath}");

    private static MediaOperationResult Failed(string error) => new() { Success = false, Error = error };

    private static void TryDelete(string path)
    {
        try
        {
            // Only IOException is swallowed here.
            File.Delete(path);
        }
        catch (IOException)
        {
            // A leftover temp file; the OS reclaims it.
        }
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "Media {Operation} failed for {Path}")]
    private static partial void LogFailed(ILogger logger, string operation, string path, Exception ex);
}
