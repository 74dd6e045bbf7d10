namespace DalraDex.Rag.Options;

/// <summary>
/// Configuration for the optional OCR (Optical Character Recognition) preprocessing stage,
/// used to extract text from image-only documents (e.g. scanned PDFs) before parsing.
/// </summary>
public sealed class FilerOcrOptions
{
    /// <summary>
    /// Whether OCR preprocessing is enabled. Defaults to false to avoid heavy model load by default.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Detection model name. Defaults to "default".
    /// </summary>
    public string DetectionModel { get; set; } = "default";

    /// <summary>
    /// Recognition model name. Optional.
    /// </summary>
    public string? RecognitionModel { get; set; }

    /// <summary>
    /// Language code passed to the OCR engine (e.g. "en", "ja").
    /// </summary>
    public string Language { get; set; } = "en";
}
