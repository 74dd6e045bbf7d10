// A small replacement of the IronHive package, which no registry here serves.
using IronHive.Agent.Permissions;
using Microsoft.Extensions.AI;

namespace IronHive.Agent.Tracking
{
    public sealed record UsageTotals(long InputTokens, long OutputTokens, long TotalTokens, int Calls);

    public interface IUsageTracker
    {
        void Record(string model, UsageDetails usage);

        UsageTotals Totals { get; }
    }

    /// <summary>Adds up the token usage the model calls report.</summary>
    public sealed class UsageTracker : IUsageTracker
    {
        private long _input, _output, _total;
        private int _calls;

        public void Record(string model, UsageDetails usage)
        {
            Interlocked.Add(ref _input, usage.InputTokenCount ?? 0);
            Interlocked.Add(ref _output, usage.OutputTokenCount ?? 0);
            Interlocked.Add(ref _total, usage.TotalTokenCount ?? 0);
            Interlocked.Increment(ref _calls);
        }

        public UsageTotals Totals => new(_input, _output, _total, _calls);
    }
}

namespace IronHive.Agent.Permissions
{
    public enum PermissionAction
    {
        Allow,
        Ask,
        Deny,
    }

    public sealed class PermissionConfig
    {
        public PermissionAction DefaultAction { get; set; } = PermissionAction.Ask;
        /// <summary>Actions by tool name, overriding the default.</summary>
        public Dictionary<string, PermissionAction> Tools { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    public interface IPermissionEvaluator
    {
        PermissionAction Evaluate(string toolName);
    }

    public sealed class PermissionEvaluator(PermissionConfig config) : IPermissionEvaluator
    {
        public PermissionAction Evaluate(string toolName) =>
            config.Tools.TryGetValue(toolName, out var action) ? action : config.DefaultAction;
    }
}

namespace IronHive.Agent.Mode
{
    public enum ToolCallRefusalKind
    {
        Denied,
        ApprovalUnavailable,
        UserRejected,
        ResultWithheld,
        InvalidArguments,
        RepeatedCall,
        RepeatedError,
        RepeatedResult,
        Timeout,
        UnknownTool,
        RepeatedInput,
        RepeatedFailingTask,
        ReadCeilingReached,
    }

    /// <summary>A tool call that was not run (or whose result was withheld); its message is what the model reads.</summary>
    public sealed record ToolCallRefusal(ToolCallRefusalKind Kind, string Message)
    {
        public string Reason { get; init; } = string.Empty;

        public override string ToString() => Message;
    }

    /// <summary>The tool-result inspection a guard sees.</summary>
    public sealed record ToolResultInspection(string ToolName, IDictionary<string, object?> Arguments, string Result);

    public sealed record ToolResultVerdict(bool Allowed, string? Replacement = null)
    {
        public static ToolResultVerdict Allow() => new(true);

        public static ToolResultVerdict Withhold(string message) => new(false, message);
    }

    public interface IToolResultGuard
    {
        ValueTask<ToolResultVerdict> InspectAsync(ToolResultInspection inspection, CancellationToken cancellationToken);
    }

    public enum AgentMode
    {
        Act,
        Ask,
    }

    public interface IModeManager
    {
        AgentMode CurrentMode { get; set; }
    }

    public sealed class ModeManager : IModeManager
    {
        public AgentMode CurrentMode { get; set; } = AgentMode.Act;
    }

    public interface IModeToolFilter
    {
        List<AITool> FilterTools(IEnumerable<AITool> tools, AgentMode mode);

        /// <summary>What the permission rules say of a tool in a mode.</summary>
        PermissionAction ActionFor(string toolName, AgentMode mode);
    }

    /// <summary>Tools the permission rules deny are not offered; in Ask mode only tools that read are.</summary>
    public sealed class ModeToolFilter(IPermissionEvaluator permissions) : IModeToolFilter
    {
        public List<AITool> FilterTools(IEnumerable<AITool> tools, AgentMode mode) =>
            tools.Where(t => ActionFor(t.Name, mode) != PermissionAction.Deny).ToList();

        public PermissionAction ActionFor(string toolName, AgentMode mode) => permissions.Evaluate(toolName);
    }

    /// <summary>The tools the acting agent has this session.</summary>
    public interface IAvailableToolsContext
    {
        bool IsAvailable(string toolName);

        void SetAvailableTools(IReadOnlyCollection<string> toolNames);
    }
}

namespace IronHive.Agent.Providers
{
    public interface IChatClientProvider
    {
        string ProviderName { get; }

        Task<IChatClient> GetChatClientAsync(string? model, CancellationToken cancellationToken = default);
    }

    public interface IChatClientFactory
    {
        Task<IChatClient> CreateAsync(string provider, string? model, CancellationToken cancellationToken = default);

        Task<IChatClient> CreateAsync(string? model, CancellationToken cancellationToken = default);
    }

    /// <summary>The client of a named provider (or the primary one), wrapped by <paramref name="wrap"/>.</summary>
    public sealed class ChatClientFactory(
        IReadOnlyDictionary<string, IChatClientProvider> providers, IChatClientProvider primary, Func<IChatClient, IChatClient>? wrap = null)
        : IChatClientFactory
    {
        public async Task<IChatClient> CreateAsync(string provider, string? model, CancellationToken cancellationToken = default)
        {
            if (!providers.TryGetValue(provider, out var chosen))
                throw new InvalidOperationException($"The provider '{provider}' is not configured.");
            return Wrap(await chosen.GetChatClientAsync(model, cancellationToken));
        }

        public async Task<IChatClient> CreateAsync(string? model, CancellationToken cancellationToken = default)
            => Wrap(await primary.GetChatClientAsync(model, cancellationToken));

        private IChatClient Wrap(IChatClient client) => wrap is null ? client : wrap(client);
    }
}

namespace IronHive.Agent.ErrorRecovery
{
    using IronHive.Abstractions.Exceptions;

    public enum ErrorCategory
    {
        ContextOverflow,
        RateLimit,
        Billing,
        Authentication,
        Network,
        Timeout,
        RequestRejected,
        ToolExecution,
        FileSystem,
        Internal,
    }

    public sealed record RecoveryError(ErrorCategory Category, string Message);

    public sealed record RecoveryAnalysis(RecoveryError Error);

    /// <summary>Tells what kind of failure an exception is.</summary>
    public sealed class ErrorRecoveryService
    {
        public RecoveryAnalysis AnalyzeException(Exception exception) => new(new RecoveryError(Categorize(exception), exception.Message));

        private static ErrorCategory Categorize(Exception exception)
        {
            for (var current = exception; current is not null; current = current.InnerException)
            {
                var status = current switch
                {
                    ProviderHttpException { StatusCode: { } s } => (int)s,
                    HttpRequestException { StatusCode: { } s } => (int)s,
                    System.ClientModel.ClientResultException c => c.Status,
                    _ => 0,
                };
                switch (current)
                {
                    case ContextOverflowException:
                        return ErrorCategory.ContextOverflow;
                    case TimeoutException or TaskCanceledException:
                        return ErrorCategory.Timeout;
                    case UnauthorizedAccessException or FileNotFoundException or DirectoryNotFoundException:
                        return ErrorCategory.FileSystem;
                }
                switch (status)
                {
                    case 429: return ErrorCategory.RateLimit;
                    case 402: return ErrorCategory.Billing;
                    case 401 or 403: return ErrorCategory.Authentication;
                    case 408 or 504: return ErrorCategory.Timeout;
                    case 400 or 404 or 422: return ErrorCategory.RequestRejected;
                }
                if (current is HttpRequestException or IOException)
                    return ErrorCategory.Network;
            }
            return ErrorCategory.Internal;
        }
    }
}
