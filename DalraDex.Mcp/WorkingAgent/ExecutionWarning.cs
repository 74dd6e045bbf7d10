namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// A structured, localizable non-failure from executing one input file. Execution
/// warnings are positive confirmations — "this is what happened" — and live only in
/// the per-input execution detail, not in the run outcome. <c>Code</c> is the
/// machine contract (pin it in tests, key translations by it); <c>Text</c> is the
/// English rendering, and it is rendered at the build site because it needs values
/// (limits, skipped files) that do not belong in a stable code contract.
///
/// Contract codes: <c>search_cap</c> (a search hit its result cap) and <c>auto_skip</c>
/// (the auto-skip guard skipped a tool call).
/// </summary>
internal readonly record struct ExecutionWarning(string Code, string Text);
