using LMSupply.Exceptions;
using LMSupply.Lifecycle;

namespace DalraDex.Rag.Services;

/// <summary>
/// A model download the user agreed to, run through the model lifecycle. A download of the same model
/// that is already running is joined (its progress reported until it ends) rather than started twice.
/// </summary>
public static class ConsentedModelDownload
{
    private static readonly TimeSpan JoinPoll = TimeSpan.FromMilliseconds(250);

    public static async Task RunAsync(
        ModelLifecycle lifecycle, string kind, string modelId, Action<ModelStatus> onStatus, CancellationToken ct)
    {
        var status = await lifecycle.GetStatusAsync(kind, modelId, ct).ConfigureAwait(false);
        if (status.State == ModelState.Ready)
        {
            onStatus(status);
            return;
        }

        // Any state other than Ready or Downloading starts a fresh download, with progress
        // reported through onStatus.
        if (!Joins(status))
        {
            await lifecycle.DownloadAsync(kind, modelId, onStatus, ct).ConfigureAwait(false);
            return;
        }

        // Polls every 250 ms until the state leaves Downloading. ct cancels only this wait, not
        // the download being joined.
        while (Joins(status))
        {
            onStatus(status);
            await Task.Delay(JoinPoll, ct).ConfigureAwait(false);
            status = await lifecycle.GetStatusAsync(kind, modelId, ct).ConfigureAwait(false);
        }
        onStatus(status);
        // The final status is reported first. A joined download that ends in any state other than
        // Ready then throws.
        if (status.State != ModelState.Ready)
            throw new ModelDownloadException($"The download of the {kind} model '{modelId}' did not finish.");
    }

    /// <summary>Whether <paramref name="status"/> shows a download already running, which a new request joins.</summary>
    public static bool Joins(ModelStatus status) => status.State == ModelState.Downloading;
}
