using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Options;

namespace DalraDex.Rag.Options;

/// <summary>
/// Root configuration options for DalraDex.Rag.
/// Each property maps to a configurable subsystem. Values default to well-known choices
/// and can be overridden via standard .NET configuration sources (appsettings.json, env vars, etc.)
/// under the "FilerRag" section.
/// </summary>
public sealed class FilerRagOptions
{
    /// <summary>
    /// Configuration section name used for .NET options binding: "FilerRag".
    /// </summary>
    public const string SectionName = "FilerRag";

    /// <summary>
    /// Seconds to wait for the memorize pipeline. Range: 0 – 600.
    /// </summary>
    [Range(0, 600)]
    public int MemorizePipelineWaitSeconds { get; set; }

    /// <summary>
    /// Root directory for persisted runtime data (SQLite database, etc.).
    /// Defaults to the "data" directory resolved by FilerPaths.
    /// </summary>
    public string DataPath { get; set; } = FilerPaths.In("data");

    /// <summary>
    /// Path of the vault directory inside <see cref="DataPath"/>.
    /// </summary>
    public string VaultPath => Path.Combine(DataPath, ".vault");

    /// <summary>
    /// Database filename used inside <see cref="DataPath"/>. Exposed for configuration binding
    /// only — callers should read <see cref="DatabasePath"/> (the absolute path) instead.
    /// </summary>
    public string DatabaseFileName { get; set; } = "filer.db";

    /// <summary>
    /// Absolute path to the SQLite database file. Computed from <see cref="DataPath"/> and
    /// <see cref="DatabaseFileName"/>; not settable via configuration.
    /// </summary>
    public string DatabasePath => Path.Combine(DataPath, DatabaseFileName);

    /// <summary>
    /// Maximum number of minutes a file may remain in the Processing state before it is
    /// reset for retry. Defaults to 15 minutes.
    /// </summary>
    [Range(1, 1440)]
    public int VaultStuckThresholdMinutes { get; set; } = 15;

    /// <summary>
    /// Maximum allowed file size in megabytes. Files larger than this are rejected
    /// before attempting to parse. Defaults to 100 MB.
    /// </summary>
    [Range(1, 10_000)]
    public int MaxFileSizeMB { get; set; } = 100;

    /// <summary>
    /// Dimension of the stored embedding vectors. Defaults to 384.
    /// </summary>
    [Range(1, 8192)]
    public int VectorDimension { get; set; } = 384;

    /// <summary>
    /// Embedding model configuration.
    /// </summary>
    [ValidateObjectMembers]
    public EmbeddingOptions Embedding { get; set; } = new();

    /// <summary>
    /// Chunking strategy configuration (how documents are split into searchable segments).
    /// </summary>
    [ValidateObjectMembers]
    public FilerChunkingOptions Chunking { get; set; } = new();

    /// <summary>
    /// PII detection and masking configuration.
    /// </summary>
    [ValidateObjectMembers]
    public FilerPiiOptions Pii { get; set; } = new();

    /// <summary>
    /// Reranker model configuration for result reordering.
    /// </summary>
    [ValidateObjectMembers]
    public FilerRerankerOptions Reranker { get; set; } = new();

    /// <summary>
    /// Text refinement configuration for whitespace cleanup and normalization after parsing.
    /// </summary>
    [ValidateObjectMembers]
    public FilerTextRefinementOptions TextRefinement { get; set; } = new();

    /// <summary>
    /// Multi-stage file parsing improver configuration (LLM-based error detection and correction).
    /// </summary>
    [ValidateObjectMembers]
    public FilerImproverOptions Improver { get; set; } = new();

    /// <summary>
    /// OCR model configuration for extracting text from images.
    /// </summary>
    [ValidateObjectMembers]
    public FilerOcrOptions Ocr { get; set; } = new();

    /// <summary>
    /// Image captioning model configuration for multi-modal embeddings.
    /// </summary>
    [ValidateObjectMembers]
    public FilerCaptionerOptions Captioner { get; set; } = new();

    /// <summary>
    /// Large file warning thresholds.
    /// </summary>
    [ValidateObjectMembers]
    public FilerLargeFileOptions LargeFile { get; set; } = new();

    /// <summary>
    /// Offline/local LLM configuration for the /api/generate endpoint.
    /// </summary>
    [ValidateObjectMembers]
    public FilerOfflineOptions Offline { get; set; } = new();

    /// <summary>
    /// URL-to-file conversion configuration.
    /// </summary>
    [ValidateObjectMembers]
    public FilerUrlFileOptions UrlFile { get; set; } = new();

    /// <summary>
    /// Chat generation configuration for the RAG conversational endpoint.
    /// Uses an OpenAI-compatible API (works with OpenAI, Ollama, LM Studio, etc.).
    /// </summary>
    [ValidateObjectMembers]
    public FilerChatOptions Chat { get; set; } = new();

    /// <summary>
    /// Maximum number of characters returned by the document read (Detail) endpoint.
    /// Defaults to 50_000.
    /// </summary>
    [Range(1_000, 5_000_000)]
    public int DocumentReadMaxChars { get; set; } = 50_000;

    /// <summary>
    /// Search runtime behaviour — timeouts and embedder warmup — that is configuration, not code.
    /// </summary>
    [ValidateObjectMembers]
    public FilerSearchRuntimeOptions Search { get; set; } = new();

    /// <summary>
    /// Evaluation runtime options.
    /// </summary>
    [ValidateObjectMembers]
    public FilerEvalOptions Eval { get; set; } = new();

    /// <summary>
    /// Where the llama-server binary comes from.
    /// </summary>
    [ValidateObjectMembers]
    public LlamaServerAcquisitionOptions LlamaServer { get; set; } = new();

    /// <summary>
    /// Configured roots under which file add/update/watch operations are allowed.
    /// </summary>
    public List<string> AllowedBasePaths { get; set; } = [];

    /// <summary>
    /// Search runtime settings.
    /// </summary>
    public sealed class FilerSearchRuntimeOptions
    {
        /// <summary>
        /// How long a one-shot search may take before it is cancelled.
        /// </summary>
        [Range(1, 600)]
        public int SearchTimeoutSeconds { get; set; } = 30;

        /// <summary>
        /// Whether the embedder is loaded in the background at startup instead of on the first search.
        /// The first search otherwise pays the full model-load cost on top of its own work.
        /// </summary>
        public bool WarmupEmbedderOnStartup { get; set; } = true;

        /// <summary>
        /// Upper bound for the startup warmup — a hung provider must not block startup indefinitely.
        /// </summary>
        [Range(1, 600)]
        public int WarmupTimeoutSeconds { get; set; } = 120;

        /// <summary>
        /// How hybrid search combines its two rankings. Defaults to RRF (rank-based).
        /// </summary>
        public string FusionMethod { get; set; } = "RRF";

        /// <summary>
        /// Relative weight of the vector ranking. Must be in [0, 1] when set.
        /// </summary>
        [Range(0.0, 1.0)]
        public double? FusionVectorWeight { get; set; }
    }
}
