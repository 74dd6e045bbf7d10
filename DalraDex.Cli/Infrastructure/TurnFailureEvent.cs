using IronHive.Agent.ErrorRecovery;
using RecoveryCategory = IronHive.Agent.ErrorRecovery.ErrorCategory;
using MelnoTro.Host.Protocol;

namespace DalraDex.Cli.Infrastructure;

/// <summary>
/// 턴이 실패했을 때 화면에 띄울 <see cref="ErrorEvent" />를 만든다.
/// </summary>
internal static class TurnFailureEvent
{
    /// <summary>
    /// 예외를 분류하는 공용 인스턴스.
    /// </summary>
    private static readonly ErrorRecoveryService Classifier = new();

    /// <summary>
    /// 실패 이벤트를 만든다 — 사용자용으로 정리한 메시지와 분류 코드를 담는다.
    /// </summary>
    public static ErrorEvent For(Exception ex, CancellationToken turn)
    {
        // 요청하지 않은 취소는 제공자의 응답 시간 초과로 알린다.
        if (IsUnrequestedCancellation(ex, turn))
        {
            // A cancellation that the turn token did not request is reported as a provider
            // timeout.
            return new ErrorEvent("The AI provider took too long to answer, so the reply was stopped. Try again in a moment.")
            {
                Code = "timeout"
            };
        }
        // A context overflow found in the exception takes precedence over the classifier's
        // category.
        return new ErrorEvent(ErrorMessageSanitizer.SanitizeForUser(ex))
        {
            Code = ContextOverflowFailure.Find(ex) is not null
                ? "context_limit"
                : Code(Classifier.AnalyzeException(ex).Error.Category)
        };
    }

    /// <summary>
    /// Maps a recovery category to its wire code; any category not listed gives "unknown".
    /// </summary>
    internal static string Code(RecoveryCategory category) => category switch
    {
        RecoveryCategory.ContextOverflow => "context_limit",
        RecoveryCategory.RateLimit => "rate_limit",
        RecoveryCategory.Billing => "billing",
        RecoveryCategory.Authentication => "auth",
        RecoveryCategory.Network => "network",
        RecoveryCategory.Timeout => "timeout",
        RecoveryCategory.RequestRejected => "request_rejected",
        RecoveryCategory.ToolExecution => "tool_execution",
        RecoveryCategory.FileSystem => "file_system",
        RecoveryCategory.Internal => "internal",
        _ => "unknown"
    };

    /// <summary>턴 토큰이 요청하지 않은 취소인지 판정한다.</summary>
    public static bool IsUnrequestedCancellation(Exception ex, CancellationToken turn)
        => ex is OperationCanceledException && !turn.IsCancellationRequested;
}
