// A small replacement of the LMSupply package, which no registry here serves: the transcriber is a plain stand-in (no speech model here) that answers from the file it is given: its name, size and length.
using System.Text;
using LMSupply.Caching;
using LMSupply.Exceptions;
using LMSupply.Lifecycle;

namespace LMSupply.Transcriber;

public sealed class TranscriberOptions
{
    public string ModelId { get; set; } = "default";

    public string? CacheDirectory { get; set; }

    public string? QuantizationHint { get; set; }

    /// <summary>Loading fails rather than downloading a missing model.</summary>
    public bool DisableAutoDownload { get; set; }

    public bool PreloadDiarization { get; set; }

    public ExecutionProvider Provider { get; set; } = ExecutionProvider.Auto;

    public OrtLogLevel LogLevel { get; set; } = OrtLogLevel.Warning;
}

public sealed class TranscribeOptions
{
    public bool WordTimestamps { get; set; }

    public bool Diarize { get; set; }

    public int? MaxSpeakers { get; set; }
}

public sealed class TranscriptionSegment
{
    public double Start { get; set; }

    public double End { get; set; }

    public string Text { get; set; } = string.Empty;

    public string? Speaker { get; set; }
}

public sealed class TranscriptionResult
{
    public string Text { get; set; } = string.Empty;

    public string? Language { get; set; }

    public double DurationSeconds { get; set; }

    public List<TranscriptionSegment> Segments { get; set; } = [];
}

public interface ITranscriberModel : IAsyncDisposable
{
    string ModelId { get; }

    bool IsGpuActive { get; }

    IReadOnlyList<string> ActiveProviders { get; }

    Task<TranscriptionResult> TranscribeAsync(string audioPath, TranscribeOptions? options = null, CancellationToken cancellationToken = default);
}

/// <summary>The "transcriber" kind: every speech model size names the one stand-in.</summary>
public sealed class TranscriberArtifacts(TranscriberOptions options) : IModelArtifacts
{
    internal const string RepoId = "lmsupply/standin-transcriber";

    private static readonly string[] Sizes = ["default", "tiny", "base", "small", "medium", "large", "large-v2", "large-v3", "large-v3-turbo", "turbo"];

    private readonly CatalogArtifacts _inner = new(
        "transcriber",
        options.CacheDirectory,
        id => Sizes.Contains(id.StartsWith("whisper-", StringComparison.OrdinalIgnoreCase) ? id["whisper-".Length..] : id, StringComparer.OrdinalIgnoreCase)
            || id.Equals(RepoId, StringComparison.OrdinalIgnoreCase) ? RepoId : null);

    public string Kind => _inner.Kind;

    public string CacheDirectory => _inner.CacheDirectory;

    public string? ResolveRepoId(string modelId) => _inner.ResolveRepoId(modelId);
}

/// <summary>The "diarization" kind, whose one model is "default".</summary>
public sealed class DiarizationArtifacts(TranscriberOptions options) : IModelArtifacts
{
    internal const string RepoId = "lmsupply/standin-diarization";

    private readonly CatalogArtifacts _inner = new(
        "diarization", options.CacheDirectory, id => id is "default" || id.Equals(RepoId, StringComparison.OrdinalIgnoreCase) ? RepoId : null);

    public string Kind => _inner.Kind;

    public string CacheDirectory => _inner.CacheDirectory;

    public string? ResolveRepoId(string modelId) => _inner.ResolveRepoId(modelId);
}

public static class LocalTranscriber
{
    public static long DiarizationDownloadSizeBytes => ModelCacheLayout.StandInBytes;

    /// <summary>
    /// Every known size name reports the same fixed byte count, where the library reports the size
    /// of the chosen speech model's files.
    /// </summary>
    public static Task<long> GetDownloadSizeBytesAsync(TranscriberOptions options, CancellationToken cancellationToken = default)
        => new TranscriberArtifacts(options).ResolveRepoId(options.ModelId) is null
            ? throw new ModelNotFoundException($"No speech model is known as '{options.ModelId}'.")
            : Task.FromResult(ModelCacheLayout.StandInBytes);

    public static Task<ITranscriberModel> LoadAsync(TranscriberOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        Ensure(new TranscriberArtifacts(options), options.ModelId, options.DisableAutoDownload);
        if (options.PreloadDiarization)
        {
            Ensure(new DiarizationArtifacts(options), "default", options.DisableAutoDownload);
        }
        // Provider, QuantizationHint and LogLevel play no part in loading here, while the library
        // uses them to choose how the model runs.
        return Task.FromResult<ITranscriberModel>(new StandInTranscriber(options.ModelId));
    }

    private static void Ensure(IModelArtifacts artifacts, string modelId, bool disableAutoDownload)
    {
        var repo = artifacts.ResolveRepoId(modelId) ?? throw new ModelNotFoundException($"No {artifacts.Kind} model is known as '{modelId}'.");
        if (ModelCacheLayout.IsPresent(artifacts.CacheDirectory, repo))
        {
            return;
        }
        if (disableAutoDownload)
        {
            throw new ModelNotFoundException($"The {artifacts.Kind} model '{modelId}' is not downloaded.");
        }
        ModelCacheLayout.WriteStandIn(artifacts.CacheDirectory, repo, artifacts.Kind);
    }
}

internal sealed class StandInTranscriber(string modelId) : ITranscriberModel
{
    public string ModelId { get; } = modelId;

    public bool IsGpuActive => false;

    public IReadOnlyList<string> ActiveProviders { get; } = ["CPUExecutionProvider"];

    public Task<TranscriptionResult> TranscribeAsync(string audioPath, TranscribeOptions? options = null, CancellationToken cancellationToken = default)
    {
        var file = new FileInfo(audioPath);
        if (!file.Exists)
        {
            throw new FileNotFoundException("The audio file does not exist.", audioPath);
        }
        var seconds = WavSeconds(file) ?? 0;
        var text = $"LMSupply stand-in transcriber (no speech model here): {file.Name}, {file.Length:N0} bytes, {seconds:F1} s of audio.";
        return Task.FromResult(new TranscriptionResult
        {
            Text = text,
            DurationSeconds = seconds,
            Segments = [new TranscriptionSegment { Start = 0, End = seconds, Text = text, Speaker = options?.Diarize == true ? "SPEAKER_00" : null }],
        });
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>Length of a RIFF/WAVE file from its byte rate and data size; null for anything else.</summary>
    internal static double? WavSeconds(FileInfo file)
    {
        using var reader = new BinaryReader(file.OpenRead(), Encoding.ASCII);
        if (file.Length < 12 || new string(reader.ReadChars(4)) != "RIFF")
        {
            return null;
        }
        reader.ReadInt32();
        if (new string(reader.ReadChars(4)) != "WAVE")
        {
            return null;
        }
        int? byteRate = null;
        while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
        {
            var id = new string(reader.ReadChars(4));
            var size = reader.ReadUInt32();
            if (id == "fmt " && size >= 16)
            {
                reader.ReadBytes(8);
                byteRate = reader.ReadInt32();
                reader.BaseStream.Seek(size - 12, SeekOrigin.Current);
            }
            else if (id == "data")
            {
                var bytes = Math.Min(size, reader.BaseStream.Length - reader.BaseStream.Position);
                return byteRate is > 0 ? bytes / (double)byteRate : null;
            }
            else
            {
                reader.BaseStream.Seek(size + (size & 1), SeekOrigin.Current);
            }
        }
        return null;
    }
}
