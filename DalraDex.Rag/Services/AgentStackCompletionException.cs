namespace DalraDex.Rag.Services;

/// <summary>
/// Raised by <see cref="AgentStackCompletion"/> when the agent stack could not answer.
/// The <see cref="ErrorClass"/> lets a caller that wants <c>null</c> instead of an exception
/// branch on a name rather than on message text.
/// </summary>
public sealed class AgentStackCompletionException : InvalidOperationException
{
    /// <summary>The answer came from another safety tier; no completion was produced.</summary>
    public const string Rerouted = "rerouted";

    public AgentStackCompletionException(string errorClass, string message) : base(message)
    {
        ErrorClass = errorClass;
    }

    /// <summary>
    /// This holds the constructor's string unchecked. Callers compare it against constants such as
    /// Rerouted, never against the message.
    /// </summary>
    public string ErrorClass { get; }
}
