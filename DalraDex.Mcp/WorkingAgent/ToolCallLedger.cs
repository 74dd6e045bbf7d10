namespace DalraDex.Mcp.WorkingAgent;

/// <summary>One tool the model ran, cut down to what the Trail shows: what it was aimed at and
/// how it went. Never the output — that is large, and where a secret or a file's contents would
/// land.</summary>
/// <param name="What">What it was aimed at, shaped. Null when the input was not an object or
/// named none of the known fields.</param>
/// <param name="Folder">Where that is, when the input carried one (a command's working
/// directory). Null otherwise.</param>
/// <param name="Outcome">How it went: <c>ok</c>, <c>failed</c>, or <c>unfinished</c> when the
/// call never reported back.</param>
/// <param name="Approval">The approval decision that covered it, when there was one.</param>
public sealed record ToolCallRecord(string Tool, string? What, string? Folder,
    string Outcome, string? Approval, DateTimeOffset At)
{
    /// <summary>The longest <see cref="What"/> kept, in characters.</summary>
    public const int MaxWhatLength = 2000;

    /// <summary>The most calls one run keeps.</summary>
    public const int MaxPerRun = 200;
}

/// <summary>What a tool call was <i>aimed at</i>, pulled from its arguments.
/// Deliberately not an allowlist of tools and not a hundred shapes — a small set of argument
/// names, each for a reason:
/// <list type="bullet">
/// <item><c>command</c> — run as a command, and reads as one.</item>
/// <item><c>path</c>, <c>filePath</c>, <c>file</c>, <c>source</c>, <c>destination</c>,
/// <c>directory</c>, <c>folder</c> — where the call points.</item>
/// <item><c>pattern</c>, <c>query</c>, <c>url</c>, <c>name</c> — what a search or fetch was for.</item>
/// </list>
/// Whatever else a tool takes is left out: its args carry content (a file's text is where a
/// secret turns up). A tool that names none of these is still recorded — its name is the honest
/// label — just with nothing shaped along with it.</summary>
internal static partial class ToolCallWhat
{
    /// <summary>What replaces a credential inside an allowed value.</summary>
    internal const string Mask = "***";

    /// <summary>
    /// Tool names match case-insensitively. For these tools What is the command and Folder is its
    /// working directory.
    /// </summary>
    private static readonly string[] CommandTools = ["ExecuteCommand", "RunCommand"];
    private static readonly string[] PathKeys =
        ["path", "filePath", "file", "source", "destination", "directory", "folder"];
    private static readonly string[] OtherKeys = ["pattern", "query", "url", "name"];

    /// <summary>Shape a call's arguments into what it was aimed at and where: both empty when the
    /// input is not an object or names none of the known fields.</summary>
    public static (string? What, string? Folder) Describe(string tool, object? input)
    {
        if (input is not System.Text.Json.JsonElement args
            || args.ValueKind is not System.Text.Json.JsonValueKind.Object)
            return (null, null);

        // A command tool never falls through to the path keys. A missing command leaves What null.
        if (CommandTools.Contains(tool, StringComparer.OrdinalIgnoreCase))
            return (Shape(Text(args, "command")), Shape(Text(args, "workingDirectory")));

        // Every path key present is kept, in PathKeys order rather than argument order. Two values
        // read as a move, so {"source":"a","destination":"b"} gives "a → b"; three or more are
        // comma-joined.
        var paths = PathKeys.Select(k => Text(args, k)).Where(v => v is not null).ToList();
        if (paths.Count > 0)
            return (Shape(string.Join(paths.Count == 2 ? " → " : ", ", paths)), null);

        // Only the first of these keys present is used.
        foreach (var name in OtherKeys)
        {
            var value = Text(args, name);
            if (value is not null) return (Shape(value), null);
        }
        return (null, null);
    }

    private static string? Text(System.Text.Json.JsonElement args, string name)
    {
        // The first property whose name matches ignoring case decides the result. A non-string or
        // blank value counts as absent, and later properties are not looked at.
        foreach (var prop in args.EnumerateObject())
            if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase))
                return prop.Value.ValueKind == System.Text.Json.JsonValueKind.String
                       && !string.IsNullOrWhiteSpace(prop.Value.GetString())
                    ? prop.Value.GetString() : null;
        return null;
    }

    /// <summary>Mask first, then cut — so a secret straddling the cut never surfaces
    /// half-masked.</summary>
    private static string? Shape(string? text) => text is null ? null : Cap(MaskSecrets(text));

    /// <summary>Cut to the bound, marking how much went.</summary>
    internal static string Cap(string text) => text.Length > ToolCallRecord.MaxWhatLength
        ? $"{text[..ToolCallRecord.MaxWhatLength]}… ({text.Length - ToolCallRecord.MaxWhatLength} more)"
        : text;

    /// <summary>Mask the credentials riding a value, leaving everything else intact — the host,
    /// the flags, the verb.</summary>
    internal static string MaskSecrets(string text)
    {
        // A URL credential before any masking, so the token rule below cannot swallow the scheme.
        var t = UrlPassword().Replace(text, "$1***$2");
        // The Authorization rule runs before the bearer rule so the whole header value is masked,
        // including a scheme word the bearer rule does not know.
        t = AuthorizationHeader().Replace(t, "$1***");
        t = BearerToken().Replace(t, "$1***");
        t = SecretFlag().Replace(t, "$1***");
        t = CurlUser().Replace(t, "$1***");
        t = SecretAssignment().Replace(t, "$1***");
        // Known token shapes run last and are replaced whole, keeping no surrounding group.
        return KnownTokenShape().Replace(t, Mask);
    }

    /// <summary>The user:pass you put in a URL.</summary>
    [System.Text.RegularExpressions.GeneratedRegex("(://[^/\\s:@]+:)[^/\\s@]+(@)")]
    private static partial System.Text.RegularExpressions.Regex UrlPassword();

    /// <summary>An HTTP <c>Authorization</c> header value — an explicit header is an explicit
    /// secret, and it can carry a scheme word no other rule names: <c>Authorization: ApiKey
    /// abc123</c> would survive intact without this.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(
        @"(?i)(\bauthorization\s*[:=]\s*(?:(?:bearer|basic|token)\s*)?)(?:[A-Za-z][A-Za-z0-9_-]*\s+(?=[^\s""'-]))?[^\s""']+")]
    private static partial System.Text.RegularExpressions.Regex AuthorizationHeader();

    /// <summary>A bearer token after its scheme.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"(?i)(\bbearer\s+)[A-Za-z0-9._~+/=-]{8,}")]
    private static partial System.Text.RegularExpressions.Regex BearerToken();

    // A credential flag's value, in either form it travels. A bounded quoted segment first, then
    // the unquoted run: never "to the end of the line", and a quote caught halfway would leave
    // half a string behind.
    [System.Text.RegularExpressions.GeneratedRegex(
        @"(?i)(--?(?:password|passwd|pwd|pass|token|secret|api[-_]?key|access[-_]?key|auth|credentials?)(?:=|\s+))(?:""[^""]*""|'[^']*'|\S+)")]
    private static partial System.Text.RegularExpressions.Regex SecretFlag();

    /// <summary>curl's <c>-u user:pass</c>.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"(?i)(\s-u\s+[^\s:]+:)\S+")]
    private static partial System.Text.RegularExpressions.Regex CurlUser();

    /// <summary>An assignment that names the credential in its variable: TOKEN=, password=,
    /// API_KEY=, PGPASSWORD=, and the rest of the names a secret is called.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(
        @"(?i)(\b[A-Z0-9_]*(?:PASSWORD|PASSWD|SECRET|TOKEN|API_?KEY|ACCESS_?KEY|PRIVATE_?KEY|CREDENTIAL)[A-Z0-9_]*=)(?:""[^""]*""|'[^']*'|\S+)")]
    private static partial System.Text.RegularExpressions.Regex SecretAssignment();

    /// <summary>Token-shaped strings that carry their own credential shape — a provider's
    /// prefix.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(
        @"\b(?:sk-[A-Za-z0-9_-]{16,}|gh[pousr]_[A-Za-z0-9]{20,}|xox[abprs]-[A-Za-z0-9-]{10,}|AKIA[0-9A-Z]{16}|AIza[0-9A-Za-z_-]{30,})\b")]
    private static partial System.Text.RegularExpressions.Regex KnownTokenShape();
}

/// <summary>What the model ran this turn, recorded as each call happens so a Response that fails
/// partway through still names the calls that went. Calls close out one by one as they finish.
///
/// Ordered by start time. An approval that no waiting call can take is held and claimed by the
/// next call to start; close-out matches by call id where the tool sends one, otherwise by the
/// last unfinished call of the same tool. Bounded by <see cref="ToolCallRecord.MaxPerRun"/>.</summary>
internal sealed class ToolCallLedger
{
    private sealed class Slot
    {
        public Slot(string? callId, ToolCallRecord record) { CallId = callId; Record = record; }
        public string? CallId { get; }
        public ToolCallRecord Record { get; set; }
        public bool Done { get; set; }
    }

    private readonly TimeProvider _clock;
    private readonly List<Slot> _slots = new();
    private string? _approvalAheadOfItsCall;

    public ToolCallLedger(TimeProvider? clock = null) => _clock = clock ?? TimeProvider.System;

    public void Start(string tool, string? callId, object? input)
    {
        var (what, folder) = ToolCallWhat.Describe(tool, input);
        // Calls past MaxPerRun are dropped, and any approval held for them stays held.
        if (_slots.Count >= ToolCallRecord.MaxPerRun) return;
        _slots.Add(new Slot(callId, new ToolCallRecord(tool, what, folder,
            Outcome: "unfinished", Approval: _approvalAheadOfItsCall, _clock.GetUtcNow())));
        // A held approval goes to this one call only.
        _approvalAheadOfItsCall = null;
    }

    public void Approval(string approval, string? target)
    {
        // Only open calls that have no approval yet can take one, so each call carries at most one
        // approval.
        var waiting = _slots.Where(s => !s.Done && s.Record.Approval is null).ToList();
        // The likeliest intended call first: the one whose shaped What — command, path, query —
        // contains the gate's target. Failing that, the latest waiting call.
        var byTarget = target is { Length: > 0 }
            ? waiting.LastOrDefault(s => s.Record.What?.Contains(target, StringComparison.OrdinalIgnoreCase) == true)
            : null;
        var covered = byTarget ?? waiting.LastOrDefault();
        // When no call is waiting, the approval is held for the next Start. A second held approval
        // replaces the first.
        if (covered is null) { _approvalAheadOfItsCall = approval; return; }
        covered.Record = covered.Record with { Approval = approval };
    }

    public void End(string tool, string? callId, bool success)
    {
        // The call id is tried first; an empty id counts as none.
        var slot = callId is { Length: > 0 }
            ? _slots.LastOrDefault(s => !s.Done && s.CallId == callId)
            : null;
        // The fallback is the latest unfinished call of the same tool name, compared ordinally.
        slot ??= _slots.LastOrDefault(s => !s.Done
            && string.Equals(s.Record.Tool, tool, StringComparison.Ordinal));
        // An End with no matching open call is ignored.
        if (slot is null) return;
        slot.Done = true;
        // Records are immutable, so the outcome is set by replacing the record.
        slot.Record = slot.Record with { Outcome = success ? "ok" : "failed" };
    }

    /// <summary>
    /// The snapshot is a copy, so later calls and close-outs do not change a list already handed
    /// out.
    /// </summary>
    public IReadOnlyList<ToolCallRecord> Snapshot() => [.. _slots.Select(s => s.Record)];
}
