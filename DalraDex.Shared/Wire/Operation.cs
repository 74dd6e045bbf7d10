namespace DalraDex.Wire;

/// <summary>
/// One transport turn of a provider chat: a role and its content. The rung's
/// AI orchestration owns the conversation history and the system definition
/// and hands the whole turn list in, so the slice stays stateless.
/// </summary>
public sealed record CompletionTurn
{
    /// <summary>
    /// Both default to an empty string rather than null, so an unset role or content is still a
    /// usable string.
    /// </summary>
    public string Role { get; init; } = string.Empty;
    public string Content { get; init; } = string.Empty;
}

/// <summary>
/// One attached image, base64-encoded. Carried beside the text turns so a
/// vision provider can read it; a text-only provider ignores the list.
/// </summary>
public sealed record CompletionImage
{
    public string MediaType { get; init; } = string.Empty;
    public string Base64 { get; init; } = string.Empty;
}

/// <summary>
/// The reply one provider chat produced, or the failure the rung's fallback
/// reads before trying another provider. A failed chat carries no Text; the
/// rung decides quietly, so no failure message ever reaches the user.
/// </summary>
public sealed record CompletionReply
{
    /// <summary>
    /// Defaults to false, so a reply built without setting Ok reads as a failure with no
    /// ErrorClass.
    /// </summary>
    public bool Ok { get; init; }
    /// <summary>
    /// Failed never sets this, so it is null on every failure the factory builds.
    /// </summary>
    public string? Text { get; init; }
    public string? Provider { get; init; }
    public string? Model { get; init; }
    public bool? Rerouted { get; init; }
    public string? FinishReason { get; init; }
    public string? ErrorClass { get; init; }
    public string? Message { get; init; }

    /// <summary>
    /// A failed CompletionReply: the error class the rung's fallback reads and
    /// a quiet technical note. The single authorial boundary for the failure
    /// shape, so a new failure field is set in one place.
    /// </summary>
    public static CompletionReply Failed(string errorClass, string message) =>
        new() { Ok = false, ErrorClass = errorClass, Message = message };
}

/// <summary>
/// The named classes of a failed provider chat. One spelling, so the slice
/// and the rung's fallback decisions never drift apart.
/// </summary>
public static class CompletionErrorClass
{
    /// <summary>
    /// These string values are what both sides compare, so changing one spelling changes how a
    /// stored or received class matches.
    /// </summary>
    public const string BadRequest = "bad-request";
    public const string NotConfigured = "not-configured";
    public const string Auth = "auth";
    public const string NotFound = "not-found";
    public const string RateLimit = "rate-limit";
    public const string ContextLength = "context-length";
    public const string Timeout = "timeout";
    public const string Unexpected = "unexpected";

    /// <summary>Every failure class, in one place so a new one cannot be missed.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        BadRequest, NotConfigured, Auth, NotFound, RateLimit, ContextLength, Timeout, Unexpected
    ];
}

/// <summary>
/// A request to link-check one provider: the provider's own cloud setting
/// (its endpoint from settings) and its node (its key from secrets, and any
/// required headers from the setting).
/// </summary>
public sealed record ProbeRequest
{
    public string Provider { get; init; } = string.Empty;
    public string? Endpoint { get; init; }
    public string? ApiKey { get; init; }
    public IReadOnlyDictionary<string, string>? Headers { get; init; }
}

/// <summary>
/// The link-check outcome for one provider: Ok with the model ids the
/// endpoint serves, or a failure the caller reads before showing the node.
/// </summary>
public sealed record ProbeReply
{
    public bool Ok { get; init; }
    /// <summary>
    /// Defaults to an empty list, so a failed probe built by Failed still carries a list the caller
    /// can enumerate, not null.
    /// </summary>
    public IReadOnlyList<string> ModelIds { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Stays null unless the caller passes a status code to Failed, so a failure with no HTTP
    /// response is told apart from one with a status code.
    /// </summary>
    public int? StatusCode { get; init; }
    public string? ErrorClass { get; init; }
    public string? Message { get; init; }

    /// <summary>
    /// A failed ProbeReply: the error class the caller reads to show or gate
    /// the node and a quiet technical note.
    /// </summary>
    public static ProbeReply Failed(string errorClass, string message, int? statusCode = null) =>
        new() { Ok = false, ErrorClass = errorClass, Message = message, StatusCode = statusCode };
}

public sealed record SkillListRequest
{
    public IReadOnlyList<string> Roots { get; init; } = Array.Empty<string>();
}

public sealed record SkillListReply
{
    /// <summary>
    /// Both lists default to empty, so a reply with no skills or no diagnostics still enumerates
    /// without a null check.
    /// </summary>
    public IReadOnlyList<SkillListItem> Skills { get; init; } = Array.Empty<SkillListItem>();
    public IReadOnlyList<SkillListDiagnostic> Diagnostics { get; init; } = Array.Empty<SkillListDiagnostic>();
}

public sealed record SkillListItem
{
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string Root { get; init; } = string.Empty;
    public string Directory { get; init; } = string.Empty;
    public string? License { get; init; }
    public string? Compatibility { get; init; }
}
