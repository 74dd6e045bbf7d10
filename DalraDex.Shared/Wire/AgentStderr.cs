namespace DalraDex.Wire;

/// <summary>
/// Tags and markers the agent writes to stderr, shared with the host that reads them.
/// </summary>
public static class AgentStderr
{
    /// <summary>
    /// Every tag below starts with this, InitFatalMarker included.
    /// </summary>
    public const string TagPrefix = "[dalradex:";
    public const string WarnTag = "[dalradex:WARN]";
    public const string ProwTag = "[dalradex:prow]";
    public const string DiagTag = "[dalradex:diag]";
    /// <summary>
    /// Begins with WarnTag, so a line that matches this also matches WarnTag.
    /// </summary>
    public const string ModelCallWarnPrefix = "[dalradex:WARN] model call";
    public const string ModelCallWarnKind = "ai:model-call-warn";
    public const string InitFatalMarker = "[dalradex:init] FATAL";
    public const string InitFatalLoopCreationFailed = "agent loop creation failed:";
    public const string ExceptionLineSeparator = " | ";
    /// <summary>
    /// Begins with ExceptionLineSeparator, so a frame separator also matches the line separator.
    /// </summary>
    public const string ExceptionFrameSeparator = " | at ";
}
