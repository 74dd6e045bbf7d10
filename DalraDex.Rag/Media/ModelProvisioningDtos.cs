namespace DalraDex.Rag.Media;

/// <summary>What a captioner costs in bytes, for the download confirmation.</summary>
/// <param name="Alias">The caption model's LMSupply alias.</param>
/// <param name="RepoId">The Hugging Face repository it comes from.</param>
/// <param name="DisplayName">Readable name.</param>
/// <param name="License">Licence expression of the model.</param>
/// <param name="DownloadBytes">Download size; null when not resolvable yet.</param>
public sealed record CaptionerDescription(
    string Alias,
    string RepoId,
    string DisplayName,
    string License,
    long? DownloadBytes);

/// <summary>
/// Shared shape for the non-chat model downloads.
/// </summary>
public sealed record ModelDownloadDescription(
    string DisplayName,
    string License,
    long? DownloadBytes);
