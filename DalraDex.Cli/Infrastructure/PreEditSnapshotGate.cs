using DalraDex.Agent.Permissions;
using DalraDex.Agent.Server;
using IronHive.Agent.Invocation;
using IronHive.Agent.Mode;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace DalraDex.Cli.Infrastructure;

/// <summary>
/// Before a tool changes or deletes an existing file, a restore point is kept (<see cref="IPreEditSnapshot"/>);
/// when none can be kept the call is refused, so nothing lands without one.
/// </summary>
public sealed class PreEditSnapshotGate(IPreEditSnapshot snapshot, ILogger logger) : IToolInvocationMiddleware
{
    // The argument naming the file a changing tool overwrites or removes.
    private static readonly string[] PathArguments = ["path", "source", "destination"];

    public async ValueTask<object?> InvokeAsync(FunctionInvocationContext context, ToolInvocationNext next, CancellationToken cancellationToken)
    {
        var tool = context.Function.Name;
        // Only calls that resolve to create, modify or delete are gated. A tool that does not
        // resolve passes unchecked.
        if (ToolActionCategories.TryResolve(tool, context.Arguments, out var category) && category is "create" or "modify" or "delete")
        {
            foreach (var name in PathArguments)
            {
                // Only rooted, non-empty path values get a restore point. Missing, empty or
                // relative ones are skipped.
                if (!context.Arguments.TryGetValue(name, out var value) || value?.ToString() is not { Length: > 0 } raw || !Path.IsPathRooted(raw))
                    continue;
                // Each path argument gets its own restore point, so a call naming both source and
                // destination needs both.
                var answer = await snapshot.BeforeChangeAsync(Path.GetFullPath(raw), tool, cancellationToken);
                // The first path without a restore point refuses the whole call. Restore points
                // already kept for earlier paths remain.
                if (answer.Error is { } error)
                {
                    logger.LogWarning("Refused {Tool}: no restore point for {Path}", tool, raw);
                    return new ToolCallRefusal(ToolCallRefusalKind.Denied, error);
                }
            }
        }
        return await next(context, cancellationToken);
    }
}
