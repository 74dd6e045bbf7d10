namespace DalraDex.Agent.Options;

/// <summary>
/// Limits the tools offered to the model each turn. AlwaysInclude counts toward MaxTools, so its
/// nine names leave four slots at the default of 13.
/// </summary>
public sealed class FilerToolRetrievalOptions
{
    public const string SectionName = "FilerToolRetrieval";

    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Hard ceiling on tools exposed to the model per turn, including the
    /// always-included tools.
    /// </summary>
    public int MaxTools { get; set; } = 13;

    public float MinRelevanceScore { get; set; } = 0.25f;

    /// <summary>
    /// File-CRUD and memory helpers that are always offered to the model.
    /// </summary>
    public string[] AlwaysInclude { get; set; } =
    [
        "ReadFile",
        "WriteFile",
        "EditFile",
        "DeleteFile",
        "DeleteDirectory",
        "ListDirectory",
        "GlobFiles",
        "GrepFiles",
        "search_knowledge"  // Memory helper — kept always on because knowledge
                            // changes at runtime and a model that doesn't see
                            // this in the tool list can't know it exists.
    ];
}
