namespace DalraDex.Mcp.WorkingAgent.Templates;

/// <summary>
/// The only input an output-template expansion needs beside the template string: the fire
/// timestamp the runtime is forbidden from reading itself (<c>{date}</c>/<c>{time}</c>/<c>{isoweek}</c>),
/// the trigger file path, the trigger rule's capture groups, and the matched folder-item name.
/// Built once per fire by <see cref="IOutputTemplateExpander"/> callers; the expander never reads
/// a clock, an environment variable, or any process state of its own.
/// </summary>
/// <param name="FiredAt">
/// The fire timestamp, carrying its own offset so the UTC conversion is unambiguous. The
/// <c>{date}</c>/<c>{time}</c>/<c>{isoweek}</c> tokens are a pure function of
/// <see cref="System.DateTimeOffset.UtcDateTime"/> against <c>CultureInfo.InvariantCulture</c>.
/// </param>
/// <param name="TriggerFilePath">
/// Absolute path of the file that triggered this fire. <c>null</c> for a schedule-only /
/// triggerless fire — every file token then resolves to empty string, not a
/// NullReferenceException.
/// </param>
/// <param name="CaptureGroups">
/// Ordered capture groups 1..n of the <strong>trigger rule's</strong> regex against the file
/// name/path (e.g. <c>^report_(\d+)$</c> against <c>report_7</c> → <c>{1}</c>="7"). Empty or
/// <c>null</c> ⇒ every <c>{n}</c> token resolves to empty string ("a missing group is
/// not an error"). The expander only ever surfaces an individual index of this collection.
/// </param>
/// <param name="Item">
/// The matched container's member-file name for <c>ForEach folder items</c> consumers;
/// when <c>null</c> or empty, <c>{item}</c> falls back to the trigger file stem, or empty for a
/// triggerless fire.
/// </param>
public sealed record TemplateContext(
    DateTimeOffset FiredAt,
    string? TriggerFilePath = null,
    IReadOnlyList<string>? CaptureGroups = null,
    string? Item = null);
