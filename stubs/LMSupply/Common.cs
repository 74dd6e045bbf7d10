// A small replacement of the LMSupply package, which no registry here serves: no model weights can be had here, so its models are plain stand-ins.
using System.Text;
using System.Text.Json;

namespace LMSupply
{
    public enum ExecutionProvider
    {
        Auto,
        Cpu,
        Cuda,
        DirectML,
        CoreML,
    }

    public enum OrtLogLevel
    {
        Verbose,
        Info,
        Warning,
        Error,
        Fatal,
    }

    public enum DownloadPhase
    {
        Downloading,
        ProcessingFile,
        Completed,
    }

    public enum DownloadKind
    {
        Download,
        Verify,
    }

    /// <summary>One progress report of a model download, per file, with the whole model's figures when known.</summary>
    public sealed record DownloadProgress
    {
        public DownloadPhase Phase { get; init; }

        public DownloadKind Kind { get; init; }

        public string? FileName { get; init; }

        public long BytesDownloaded { get; init; }

        public long TotalBytes { get; init; }

        public long? OverallBytesDownloaded { get; init; }

        public long? OverallTotalBytes { get; init; }
    }
}

namespace LMSupply.Caching
{
    /// <summary>
    /// Where a model lives in the cache (<c>models--org--repo/snapshots/…</c>) and the stand-in file a
    /// "download" writes there: a header naming the model, padded past the 1 MiB below which a cache folder
    /// counts as an abandoned download. No weights are fetched.
    /// </summary>
    public static class ModelCacheLayout
    {
        public const long StandInBytes = 2L * 1024 * 1024;

        public const string StandInFileName = "model.standin";

        public static string RepoFolder(string cacheDirectory, string repoId)
            => Path.Combine(cacheDirectory, "models--" + repoId.Replace("/", "--", StringComparison.Ordinal));

        public static string StandInFile(string cacheDirectory, string repoId)
            => Path.Combine(RepoFolder(cacheDirectory, repoId), "snapshots", "standin", StandInFileName);

        public static bool IsPresent(string cacheDirectory, string repoId)
            => File.Exists(StandInFile(cacheDirectory, repoId));

        /// <summary>The kind written into a stand-in's header; null when the folder holds no stand-in.</summary>
        public static string? KindOf(string cacheDirectory, string repoId)
        {
            var file = StandInFile(cacheDirectory, repoId);
            if (!File.Exists(file))
            {
                return null;
            }
            using var reader = new StreamReader(file, Encoding.UTF8);
            var header = reader.ReadLine();
            try
            {
                return header is null ? null : JsonDocument.Parse(header).RootElement.GetProperty("kind").GetString();
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
            {
                return null;
            }
        }

        public static void WriteStandIn(string cacheDirectory, string repoId, string kind)
        {
            var file = StandInFile(cacheDirectory, repoId);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var temp = file + ".partial";
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write))
            {
                var header = JsonSerializer.Serialize(new
                {
                    repoId,
                    kind,
                    note = "LMSupply stand-in: no model weights can be had here; the padding only gives the folder a model's footprint.",
                });
                stream.Write(Encoding.UTF8.GetBytes(header + "\n"));
                stream.SetLength(StandInBytes);
            }
            File.Move(temp, file, overwrite: true);
        }
    }
}

namespace LMSupply.Exceptions
{
    public class ModelNotFoundException(string message) : Exception(message);

    public class ModelDownloadException(string message, Exception? innerException = null) : Exception(message, innerException);

    /// <summary>The inference runtime failed; its message is meant for the person.</summary>
    public class InferenceBackendException(string message, Exception? innerException = null) : Exception(message, innerException);

    /// <summary>The inference worker exited instead of answering.</summary>
    public class InferenceBackendExitedException(string message) : Exception(message);

    public class ContextLengthExceededException(int? tokenCount, int maxContextLength)
        : Exception(tokenCount is { } n
            ? $"The prompt has {n} tokens, more than the model's context of {maxContextLength}."
            : $"The prompt is longer than the model's context of {maxContextLength} tokens.")
    {
        public int? TokenCount { get; } = tokenCount;

        public int MaxContextLength { get; } = maxContextLength;
    }
}
