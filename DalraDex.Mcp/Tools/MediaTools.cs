/*
 * Exposes two MCP tools that pass a media file to MediaService: converting its sound to mp3 or
 * wav, and transcribing its speech to a WebVTT file. Each tool first checks the path with
 * ToolPathRefusal.For and, on a refusal, returns it as the error without calling the service.
 * Otherwise the service's result is copied field for field into a MediaToolResult.
 */
using System.ComponentModel;
using DalraDex.Mcp.Versions;
using DalraDex.Rag.Media;
using ModelContextProtocol.Server;

namespace DalraDex.Mcp.Tools;

/// <summary>
/// MCP tools for media processing operations.
/// Uses the built-in media runtime managed by Filer.
/// </summary>
[McpServerToolType]
public sealed class MediaTools(MediaService mediaService, IPreReplaceVersioning versioning)
{
    /// <summary>
    /// Only the media service is kept in a field; versioning stays a primary-constructor parameter,
    /// captured by the lambda in ConvertAudio.
    /// </summary>
    private readonly MediaService _mediaService = mediaService;

    [McpServerTool(Name = "convert_audio")]
    [Description(
        "Convert an audio file — or the sound of a video — to another format using the built-in media " +
        "runtime. The converted file is created next to the source file. " +
        "Supported target formats: mp3, wav. " +
        "Returns Success=false with an actionable Error if the media runtime is not " +
        "installed yet (the user can install it from Settings > Media Processing).")]
    public async Task<MediaToolResult> ConvertAudio(
        [Description("Absolute path to the source audio or video file (e.g. .m4a, .wav, .mp3, .mp4, .mov)")] string filePath,
        [Description("Target format: mp3 or wav")] string format = "mp3",
        CancellationToken cancellationToken = default)
    {
        // Passing null gives the path check no folder, so unlike hand_off this tool is not bound
        // to a session folder.
        var refusal = ToolPathRefusal.For(filePath, null);
        if (refusal is not null)
            return new MediaToolResult { Success = false, Error = refusal };

        // The callback lets the service hand an existing file to versioning.KeepAsync under the
        // tool's name before replacing it; when it is invoked is decided inside ConvertAudioAsync.
        var result = await _mediaService.ConvertAudioAsync(filePath, format, cancellationToken,
            (existing, ct) => versioning.KeepAsync(existing, "convert_audio", ct));
        // Success and the error text come from the service; this method adds no checks of its own.
        return new MediaToolResult
        {
            Success = result.Success,
            OutputPath = result.OutputPath,
            Error = result.Error,
        };
    }

    [McpServerTool(Name = "transcribe")]
    [McpMeta("ironhive.retrieval.aliases", "transcript, transcription, subtitles, captions, speech to text, dictation, 전사, 받아쓰기, 자막, 녹취")]
    [Description(
        "Transcribe what is said in an audio or video file (mp3, wav, m4a, mp4, mov, mkv, webm …) to a " +
        "WebVTT subtitle file using the built-in local speech-to-text model — a video needs no conversion " +
        "first. The .vtt file is created next to the source file. " +
        "Returns Success=false with an actionable Error if the media runtime is not installed yet " +
        "(the user can install it from Settings > Media Processing).")]
    public async Task<MediaToolResult> Transcribe(
        [Description("Absolute path to the audio or video file")] string filePath,
        [Description("How many people could be speaking in the recording, when known (for example the number of meeting attendees). An upper bound for the speaker labels: a recording with fewer voices keeps its own count. Leave empty when unknown.")] int? maxSpeakers = null,
        CancellationToken cancellationToken = default)
    {
        var refusal = ToolPathRefusal.For(filePath, null);
        if (refusal is not null)
            return new MediaToolResult { Success = false, Error = refusal };

        // Unlike ConvertAudio, no versioning callback is passed, so an existing .vtt file is not
        // kept through IPreReplaceVersioning here; maxSpeakers goes through unchanged, null when
        // unknown.
        var result = await _mediaService.TranscribeToVttAsync(filePath, maxSpeakers, cancellationToken);
        return new MediaToolResult
        {
            Success = result.Success,
            OutputPath = result.OutputPath,
            Error = result.Error,
        };
    }
}

/// <summary>
/// Result returned to the MCP client for media tool operations.
/// </summary>
public sealed class MediaToolResult
{
    /// <summary>
    /// On a path refusal this is false and OutputPath stays null.
    /// </summary>
    public bool Success { get; init; }

    /// <summary>Path of the produced file, when the operation succeeded.</summary>
    public string? OutputPath { get; init; }

    /// <summary>Actionable message when <see cref="Success"/> is false.</summary>
    public string? Error { get; init; }
}
