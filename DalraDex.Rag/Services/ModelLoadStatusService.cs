using LMSupply.Captioner;
using LMSupply.Caching;
using LMSupply.Embedder;
using LMSupply.Ocr;
using LMSupply.Reranker;
using LMSupply.Transcriber;
using LMSupply.Generator.Abstractions;
using Microsoft.Extensions.FileSystemGlobbing;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DalraDex.Rag.Services;

/// <summary>
/// EstimatedSizeBytes is nullable, and null means no estimate is available, which is distinct from
/// a size of zero. Consumers should treat null as an unknown size rather than reporting zero bytes
/// or summing it as 0.
/// </summary>
public sealed record PendingModelDownload(
    string Alias,
    string DisplayName,
    long? EstimatedSizeBytes);

/// <summary>
/// When the generator loaded a quantization different from the one the
/// user requested. <c>RequestedFile</c> is the original request;
/// <c>LoadedFile</c> is the substitute that actually loaded.
/// </summary>
public sealed record QuantizationSubstitution(string RequestedFile, string LoadedFile)
{
    /// <summary>
    /// Pull the substitution info off a loaded generator's
    /// <see cref="GeneratorModelInfo"/>, or null when the requested file
    /// was loaded verbatim (no substitution happened).
    /// </summary>
    public static QuantizationSubstitution? From(GeneratorModelInfo info)
        => info.IsQuantizationSubstituted
           && !string.IsNullOrEmpty(info.RequestedFile)
           && !string.IsNullOrEmpty(info.LoadedFile)
            ? new QuantizationSubstitution(info.RequestedFile!, info.LoadedFile!)
            : null;
}
