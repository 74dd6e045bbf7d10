namespace DalraDex.Rag.Services;

/// <summary>
/// A similar document from any entity's vector index.
/// </summary>
public sealed record FilerSimilarDocument(string SourcePath, string FileName, float Score);
