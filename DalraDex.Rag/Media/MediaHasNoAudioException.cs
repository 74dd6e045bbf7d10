namespace DalraDex.Rag.Media;

/// <summary>
/// A media file has no audio track. <see cref="FfmpegConverter.ExtractAudioAsync"/> throws it
/// when ffmpeg reports that there is no stream to map, so callers can tell <i>silent</i>
/// (a normal outcome for a video with no soundtrack) from <i>ffmpeg failed</i>.
/// </summary>
public sealed class MediaHasNoAudioException(string inputPath, Exception inner)
    : Exception($"{Path.GetFileName(inputPath)} has no audio track.", inner);
