namespace DalraDex.Mcp.Endpoints;

/// <summary>
/// The local-route replies the chat ribbon speaks verbatim, one place: WebAPI's
/// <c>LocalModelServerManager.cs</c> swallows every status but 202/503/400 into its own
/// generic copy, and the local route's own sharper wording is this contract — GUI-side surfaces matching
/// a message string must agree with WebAPI only on the status code. Plain strings, no
/// LINQ: the NativeAOT trim walk must not meet either.
/// </summary>
internal static class LocalRouteMessages
{
    /// <summary>
    /// Shown verbatim in the chat ribbon. GUI code must match these on status code, never on
    /// wording.
    /// </summary>
    internal const string ModeDisabled =
        "Local model mode is not enabled. Turn on the local AI in Settings, or connect a cloud AI provider.";

    internal const string StartFailed =
        "Couldn't start a local model. Open Settings to download or pick a different model.";

    internal const string NotLoaded =
        "No local model is loaded yet. Pick a model from the dropdown to start chatting.";

    internal const string StoppedResponding =
        "The local model stopped responding. Try again — it restarts on the next request.";

    internal const string StoppedMidAnswer =
        "The local model stopped while it was answering. Try again — it restarts on the next request.";

    /// <summary>
    /// sizeInfo follows the name with no separator, so the caller supplies any leading space. An
    /// empty sizeInfo gives "{name}.".
    /// </summary>
    internal static string DownloadConsentNeeded(string name, string sizeInfo) =>
        $"Local AI needs a one-time model download: {name}{sizeInfo}. " +
        "Approve the download in Settings > Local Models, or connect a cloud AI provider.";
}
