/*
 * Builds the approval middleware for tool calls. A call with no action category passes on. A call
 * with a category is checked against files handed over or already saved in this run, then against
 * the trust lists or the mode filter. When the answer is Ask, the person is asked through the
 * bridge. A denial, a timeout or a decline comes back as a refusal whose text tells the model what
 * to do next.
 */
using DalraDex.Agent.Config;
using DalraDex.Agent.Permissions;
using IronHive.Agent.Invocation;
using IronHive.Agent.Mode;
using IronHive.Agent.Permissions;
using MelnoTro.Host.Tools;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace DalraDex.Cli.Infrastructure;

/// <summary>
/// The human-in-the-loop gate: a tool call that changes something (it has an action category) runs only when the
/// permission rules allow it — the spawn's trust lists when the host handed some down, else the permission
/// evaluator's answer, which by default asks the person over the chat stream (<see cref="HitlBridge"/>).
/// A call that only reads passes untouched.
/// </summary>
public static class HitlApprovalGate
{
    /// <summary>
    /// Order matters: the first of these arguments with non-empty text names the target. A call
    /// carrying both "path" and "command" is shown by its path.
    /// </summary>
    private static readonly string[] TargetArguments = ["path", "filePath", "filePaths", "destination", "source", "outputPath", "command", "url", "name"];

    /// <summary>The approval request's text for an action category and its target.</summary>
    public static Func<string, string, string> EventFormat(AgentSpawnEnvironment env, DeclaredToolCategories? declared)
    {
        // Trailing separators are trimmed first, so an agent path such as "agents/writer/" still
        // yields "writer" rather than an empty file name.
        var who = string.IsNullOrWhiteSpace(env.AgentPath) ? "The assistant" : $"The agent of '{Path.GetFileName(env.AgentPath.TrimEnd('/', '\\'))}'";
        // The five built-in categories get fixed wording. A category the host declared reads as
        // "wants to {action}". Any other category falls back to "use {target} ({action})".
        return (action, target) => action switch
        {
            "create" => $"{who} wants to create {target}",
            "modify" => $"{who} wants to change {target}",
            "delete" => $"{who} wants to delete {target}",
            "execute" => $"{who} wants to run {target}",
            "external" => $"{who} wants to send data out with {target}",
            _ when declared?.Categories.Contains(action, StringComparer.OrdinalIgnoreCase) == true => $"{who} wants to {action} {target}",
            _ => $"{who} wants to use {target} ({action})",
        };
    }

    public static IToolInvocationMiddleware Create(
        HitlBridge bridge,
        AgentSpawnEnvironment env,
        IModeToolFilter? modeFilter,
        ILogger logger,
        DeclaredToolCategories? declared,
        RunSavedFiles? saved,
        RunHandedFiles? handed,
        RequestWriteConsent? consent)
    {
        // Both trust lists are read once per middleware. Each is a comma list, trimmed and
        // compared case-insensitively, so " Create, modify" matches "create".
        var auto = Split(env.TrustAutoActions);
        var confirm = Split(env.TrustConfirmActions);
        return new ApprovalGateMiddleware(async (context, ct) =>
        {
            var tool = context.Function.Name;
            // The declared categories let tools the host described get a category. A call that
            // resolves to none needs no approval.
            if (!ToolActionCategories.TryResolve(tool, context.Arguments, out var category, declared: declared))
                return null;

            // When no target argument is present, the tool name stands in, so the prompt and
            // refusals still name something.
            var target = TargetOf(context.Arguments) ?? tool;
            // Only rooted paths resolve. A relative or malformed target gives null and skips both
            // per-run file checks below.
            var fullPath = FullPathOf(target);
            if (fullPath is not null && category is "modify" or "delete" && handed?.Covered(fullPath) is { } handOff)
                return Refuse(ToolCallRefusalKind.Denied,
                    $"'{target}' was handed over{(handOff.HandedTo is null ? "" : " to " + handOff.HandedTo)} in this run; it is no longer this run's to change.");
            // A file this run already wrote may be written again without asking a second time.
            if (fullPath is not null && category is "create" or "modify" && saved?.Covered(fullPath) is not null)
                return null;

            PermissionAction action;
            // With a trust context, the auto list is checked before the confirm list, so a
            // category in both is allowed. A category in neither is denied. Without a trust
            // context, the mode filter answers for Act mode, and no filter means Ask.
            if (env.HasTrustContext)
                action = auto.Contains(category) ? PermissionAction.Allow
                    : confirm.Contains(category) ? PermissionAction.Ask
                    : PermissionAction.Deny;
            else
                action = modeFilter?.ActionFor(tool, AgentMode.Act) ?? PermissionAction.Ask;

            if (action == PermissionAction.Deny)
            {
                logger.LogInformation("Refused {Tool} ({Category}): not permitted", tool, category);
                return Refuse(ToolCallRefusalKind.Denied,
                    $"'{tool}' ({category}) is not permitted for this {(env.HasTrustContext ? $"agent at trust level '{env.TrustLevel}'" : "session")}. Do not try it again; tell the user what you would have done.");
            }
            if (action == PermissionAction.Allow)
                return null;

            string? reason = null;
            // A null answer from the bridge is turned into a TimeoutException, so it takes the
            // same refusal path as a real timeout. The reason is captured for the decline refusal.
            async Task<bool> AskAsync()
            {
                var answer = await bridge.AskAsync(category, target, ct);
                if (answer is null)
                    throw new TimeoutException("No answer to the approval request.");
                reason = answer.Reason;
                return answer.Approved;
            }

            bool approved;
            try
            {
                // Create and modify requests go through the consent object's AskOnceAsync, with
                // AskAsync as the way to ask. Other categories ask directly.
                approved = consent is not null && category is "create" or "modify"
                    ? await consent.AskOnceAsync(AskAsync)
                    : await AskAsync();
            }
            catch (TimeoutException)
            {
                return Refuse(ToolCallRefusalKind.ApprovalUnavailable,
                    $"Nobody approved '{tool}' on {target}, so it was not run.");
            }
            if (approved)
                return null;
            logger.LogInformation("The user declined {Tool} ({Category})", tool, category);
            // The person's reason rides along on the refusal, and it is empty when they gave none.
            return Refuse(ToolCallRefusalKind.UserRejected,
                $"The user declined '{tool}' on {target}. Do not try it again; ask what they want instead.") with { Reason = reason ?? "" };
        });
    }

    private static ToolCallRefusal Refuse(ToolCallRefusalKind kind, string message) => new(kind, message);

    /// <summary>
    /// A null list yields an empty set.
    /// </summary>
    private static HashSet<string> Split(string? list) =>
        new((list ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Values are read through ToString, so a non-string argument still counts if its text is
    /// non-empty.
    /// </summary>
    private static string? TargetOf(AIFunctionArguments arguments)
    {
        foreach (var name in TargetArguments)
            if (arguments.TryGetValue(name, out var value) && value?.ToString() is { Length: > 0 } text)
                return text;
        return null;
    }

    /// <summary>
    /// Malformed paths yield null instead of throwing, so a bad argument only skips the file
    /// checks.
    /// </summary>
    private static string? FullPathOf(string target)
    {
        try
        {
            return Path.IsPathRooted(target) ? Path.GetFullPath(target) : null;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }
}
