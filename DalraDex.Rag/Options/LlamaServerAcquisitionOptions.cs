namespace DalraDex.Rag.Options;

/// <summary>
/// Configuration for obtaining the llama-server binary.
/// </summary>
public sealed class LlamaServerAcquisitionOptions
{
    /// <summary>
    /// Path to the llama-server binary. Optional.
    /// </summary>
    public string? BinaryPath { get; set; }

    /// <summary>
    /// Version of llama-server to use. Optional.
    /// </summary>
    public string? PinnedVersion { get; set; }
}
