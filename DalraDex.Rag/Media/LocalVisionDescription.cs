namespace DalraDex.Rag.Media;

/// <summary>
/// What the local models saw in an image.
/// </summary>
/// <param name="Caption">Automatic description of the picture.</param>
/// <param name="OcrText">Text recognised in the picture, when there is any.</param>
public sealed record LocalVisionDescription(string? Caption, string? OcrText);

/// <summary>
/// The local vision models are not installed.
/// </summary>
public sealed class LocalVisionNotInstalledException() : InvalidOperationException(
    "The local vision models are not installed.");
