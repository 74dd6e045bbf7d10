namespace DalraDex.Cli.Infrastructure;

/// <summary>
/// FallbackProviderClient가 발생시킨 폴백·재시도 이벤트를 표현합니다.
/// </summary>
/// <param name="Kind">이벤트 종류 (retry / fallback / exhausted)</param>
/// <param name="ProviderIndex">현재 폴백 체인 내 위치 (0부터)</param>
/// <param name="TotalProviders">폴백 체인 전체 길이 (primary 포함)</param>
/// <param name="Category">에러 분류</param>
/// <param name="Message">사용자 노출용 메시지 (예: "일시적 오류로 3초 후 재시도", "OpenAI → Anthropic 폴백")</param>
/// <param name="Attempt">이벤트 종류가 Retry일 때 현재 재시도 횟수(1부터)</param>
/// <param name="MaxAttempts">이벤트 종류가 Retry일 때 최대 재시도 횟수</param>
public sealed record FallbackEvent(
    FallbackEventKind Kind,
    int ProviderIndex,
    int TotalProviders,
    ErrorCategory Category,
    string Message,
    int Attempt = 0,
    int MaxAttempts = 0);
