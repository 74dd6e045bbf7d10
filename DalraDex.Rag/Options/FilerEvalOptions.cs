using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Options;

namespace DalraDex.Rag.Options;

public sealed class FilerEvalOptions
{
    /// <summary>
    /// Without this attribute the grader's [Url] on Endpoint would not be checked when the parent
    /// options are validated.
    /// </summary>
    [ValidateObjectMembers]
    public FilerEvalGraderOptions Grader { get; set; } = new();
}

/// <summary>
/// Settings for the evaluation grader. Off by default.
/// </summary>
public sealed class FilerEvalGraderOptions
{
    public bool Enabled { get; set; }

    /// <summary>Model used by the grader. Defaults to "gpt-4o-mini".</summary>
    public string? Model { get; set; } = "gpt-4o-mini";

    public string? ApiKey { get; set; }

    [Url]
    public string Endpoint { get; set; } = "https://api.openai.com/v1";
}
