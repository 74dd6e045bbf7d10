namespace DalraDex.Agent.Permissions;

/// <summary>
/// The operator's final answer to this request's write prompt, shared by every
/// driver of the turn.
///
/// A request can reach more than one gated call site, so without this each of them
/// prompts independently and the operator sees the same question twice. Sharing the
/// answer — not a success flag — is what keeps a refusal a refusal.
/// </summary>
public sealed class RequestWriteConsent
{
    private readonly System.Threading.Lock _gate = new();
    private Task<bool>? _answer;

    /// <summary>
    /// The operator's answer, once one exists. Observable without asking.
    /// </summary>
    public bool? Answer
    {
        get
        {
            using var _ = _gate.EnterScope();
            // A pending or failed prompt reads as null. Only a completed answer, true or false, is
            // reported.
            return _answer is { IsCompletedSuccessfully: true } answered ? answered.Result : null;
        }
    }

    public async Task<bool> AskOnceAsync(Func<Task<bool>> ask)
    {
        Task<bool> answer;

        using (_gate.EnterScope())
        {
            // The first caller starts the prompt and later callers await the same task, so racing
            // calls ask once. ask runs under the lock up to its first await, so it must not
            // re-enter this instance synchronously.
            answer = _answer ??= ask();
        }

        try
        {
            return await answer.ConfigureAwait(false);
        }
        catch
        {
            // No answer came, so do not serve this failure to every other caller in
            // the request — forget this attempt, but only if it is still the one this
            // request recorded; a concurrent recorder keeps its own.
            using (_gate.EnterScope())
            {
                if (ReferenceEquals(_answer, answer))
                {
                    _answer = null;
                }
            }

            throw;
        }
    }

    /// <summary>
    /// Ends the request's consent, so a later request asks the operator again
    /// instead of adopting an old answer.
    /// </summary>
    public void Reset()
    {
        // Drops a pending prompt too: a caller arriving after Reset starts a new one.
        using (_gate.EnterScope())
        {
            _answer = null;
        }
    }
}
