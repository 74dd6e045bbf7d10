/*
 * Holds compiled regular expressions that classify reply text as a completed action, a future
 * intent or a negation.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace DalraDex.Agent.Agent;

public static partial class RecentActionTracker
{
    /// <summary>
    /// Needs an action verb, then an optional object particle and optional 완료, then a past-tense
    /// ending such as 했습니다.
    /// </summary>
    [GeneratedRegex(@"(?:생성|작성|저장|이동|삭제|제거|복사|전송|발송|업로드|수정|변경|변환|설치|예약|기억|인덱싱|실행)(?:을|를|이|가)?\s*(?:완료\s*)?(?:했습니다|했어요|했음|하였습니다|됐습니다|되었습니다|됐어요|되었어요|했어)")]
    private static partial Regex CompletedActionRegex();

    /// <summary>
    /// English modal words match only as whole words; the Korean endings match anywhere.
    /// </summary>
    [GeneratedRegex(@"\b(?:will|shall|would|going to|let me|can I|should I|may I|about to)\b|겠습니다|겠어요|할게요|할까요|드릴까요|하겠|할 수 있", RegexOptions.IgnoreCase)]
    private static partial Regex FutureIntentRegex();

    /// <summary>
    /// The Korean negation stems have no boundary check, so they also match inside longer words.
    /// </summary>
    [GeneratedRegex(@"\b(?:not|n't|cannot|can't|unable|fail(?:ed|ure|s)?|never|without|no)\b|못|않|없|실패|불가", RegexOptions.IgnoreCase)]
    private static partial Regex NegationRegex();
}
