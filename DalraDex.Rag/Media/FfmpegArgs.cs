namespace DalraDex.Rag.Media;

/// <summary>
/// Pure argument-list construction for the ffmpeg transcoding feature, with no subprocess or
/// filesystem dependency.
///
/// The <c>inputPath</c>/<c>outputPath</c> values are passed to ffmpeg as element-wise
/// <c>ProcessStartInfo.ArgumentList</c> entries — never spliced into a single shell string.
/// </summary>
public static class FfmpegArgs
{
    /// <summary>Formats <see cref="BuildConvertArgs"/> accepts.</summary>
    public static readonly IReadOnlyList<string> SupportedFormats = ["mp3", "wav"];

    /// <summary>
    /// Builds the ffmpeg argument vector for a media-to-audio conversion.
    /// </summary>
    /// <param name="inputPath">Absolute path to the source media file.</param>
    /// <param name="outputPath">Absolute path to the destination audio file.</param>
    /// <param name="format">Output format: <c>"mp3"</c> or <c>"wav"</c>.</param>
    /// <returns>The ffmpeg argument vector (without the executable name).</returns>
    /// <exception cref="ArgumentException">The format is unsupported.</exception>
    public static IReadOnlyList<string> BuildConvertArgs(string inputPath, string outputPath, string format)
    {
        // Options after "-i" apply to the output, so -vn and the codec settings must stay between
        // inputPath and the output path. Formats match case-sensitively, so "MP3" throws before
        // any process starts.
        return format switch
        {
            // -nostdin: never block waiting for keyboard input when run as a subprocess.
            // -y: overwrite the destination without prompting.
            // -vn: drop any video stream (source may be a video container).
            "mp3" => ["-nostdin", "-y", "-i", inputPath, "-vn", "-codec:a", "libmp3lame", "-b:a", "192k", outputPath],

            // -vn only: the WAV output uses ffmpeg's default encoder.
            "wav" => ["-nostdin", "-y", "-i", inputPath, "-vn", outputPath],

            _ => throw new ArgumentException(
                $"Unsupported audio format '{format}'. Supported: {string.Join(", ", SupportedFormats)}", nameof(format)),
        };
    }

    /// <summary>
    /// Builds the ffmpeg argument vector that extracts the audio of a media file and re-encodes
    /// it as the mono 16 kHz 16-bit PCM WAV that speech models consume.
    /// </summary>
    /// <param name="inputPath">Absolute path to the source media file.</param>
    /// <param name="outputWavPath">Absolute path to the destination WAV file.</param>
    /// <returns>The ffmpeg argument vector (without the executable name).</returns>
    public static IReadOnlyList<string> BuildExtractAudioArgs(string inputPath, string outputWavPath) =>
        ["-nostdin", "-y", "-i", inputPath, "-vn", "-ac", "1", "-ar", "16000",
         "-c:a", "pcm_s16le", outputWavPath];
}
