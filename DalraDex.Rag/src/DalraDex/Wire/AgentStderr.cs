/*
 * Defines string constants for tagged agent stderr lines: the WARN, prow and diag tags are built
 * by appending a label and closing bracket to one shared prefix.
 */
namespace DalraDex.Wire;

public static class AgentStderr
{
    public const string TagPrefix = "[dalradex:";
    public const string WarnTag = TagPrefix + "WARN]";
    public const string ProwTag = TagPrefix + "prow]";
    public const string DiagTag = TagPrefix + "diag]";
    /// <summary>
    /// Composes to "[dalradex:WARN] model call".
    /// </summary>
    public const string ModelCallWarnPrefix = WarnTag + " model call";
    public const string ModelCallWarnKind = "ai:model-call-warn";
    /// <summary>
    /// A full literal, not built from TagPrefix.
    /// </summary>
    public const string InitFatalMarker = "[dalradex:init] FATAL";
    public const string InitFatalLoopCreationFailed = "agent loop creation failed:";
    // Formatting separators.
    public const string ExceptionLineSeparator = " | ";
    public const string ExceptionFrameSeparator = " | at ";
}
