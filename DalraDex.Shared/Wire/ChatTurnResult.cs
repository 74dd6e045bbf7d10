namespace DalraDex.Wire;

/// <summary>
/// Error codes reported with a chat turn result.
/// </summary>
public static class ChatTurnErrorCodes
{
    /// <summary>
    /// These codes use the same snake-case form as the probe error classes.
    /// </summary>
    public const string ToolBudget = "tool_budget";
    public const string ModelSilent = "model_silent";
    public const string ModelPreparing = "model_preparing";
    public const string ModelBusy = "model_busy";
    public const string HostUnreachable = "host_unreachable";
}
