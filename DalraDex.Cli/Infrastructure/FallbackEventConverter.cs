/*
 * Converts CLI fallback events into protocol server events. The message and numeric fields are
 * copied as they are, and two switch helpers map the kind and category enums to lowercase wire
 * strings.
 */
using MelnoTro.Host.Protocol;

namespace DalraDex.Cli.Infrastructure;

/// <summary>
/// CLI 내부 <see cref="FallbackEvent"/>(DalraDex.Cli.Infrastructure)을 IronHive.Host.Protocol의
/// <see cref="FallbackServerEvent"/>로 변환합니다. Kind/Category는 소문자 문자열로 매핑합니다.
/// </summary>
public static class FallbackEventConverter
{
    public static FallbackServerEvent ToServerEvent(FallbackEvent fe)
    {
        return new FallbackServerEvent(
            Kind: KindToWire(fe.Kind),
            ProviderIndex: fe.ProviderIndex,
            TotalProviders: fe.TotalProviders,
            Category: CategoryToWire(fe.Category),
            Message: fe.Message,
            Attempt: fe.Attempt,
            MaxAttempts: fe.MaxAttempts);
    }

    /// <summary>
    /// Any value not listed, such as an integer cast to the enum, maps to "unknown" instead of
    /// throwing.
    /// </summary>
    internal static string KindToWire(FallbackEventKind kind) => kind switch
    {
        FallbackEventKind.Retry => "retry",
        FallbackEventKind.Fallback => "fallback",
        FallbackEventKind.Exhausted => "exhausted",
        _ => "unknown"
    };

    /// <summary>
    /// RateLimited becomes the snake_case string "rate_limited". Unlisted values become "unknown".
    /// </summary>
    internal static string CategoryToWire(ErrorCategory category) => category switch
    {
        ErrorCategory.Transient => "transient",
        ErrorCategory.RateLimited => "rate_limited",
        ErrorCategory.Fatal => "fatal",
        _ => "unknown"
    };
}
