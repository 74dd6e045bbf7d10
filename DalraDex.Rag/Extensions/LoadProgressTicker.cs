using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace DalraDex.Rag.Extensions;

// Periodic drip of "still loading" progress while a provider's model
// download is in flight. Without a heartbeat the user can't tell
// progress from a hang during that window.
//
// Callers `using (LoadProgressTicker.Start(...))` so any exit path
// (exception, early return) tears the timer down. The tick callback
// runs on a background task, not on the caller's thread.
internal static class LoadProgressTicker
{
    // Start with a callback fired every `interval` until disposed. The
    // callback receives the elapsed seconds since Start so callers can
    // stamp the tick line with "elapsed=12.3s" without each call-site
    // re-statting on its own clock.
    internal static IDisposable Start(TimeSpan interval, Action<double> onTick)
    {
        var cts = new CancellationTokenSource();
        // Started before the loop, so elapsed counts from Start, not from the first tick. A 5s
        // interval reports about 5, 10, 15.
        var sw = Stopwatch.StartNew();
        _ = Task.Run(async () =>
        {
            try
            {
                while (!cts.Token.IsCancellationRequested)
                {
                    // The first tick fires only after one full interval. Disposing before then
                    // means onTick never runs.
                    await Task.Delay(interval, cts.Token).ConfigureAwait(false);
                    onTick(sw.Elapsed.TotalSeconds);
                }
            }
            catch (OperationCanceledException)
            {
                // Normal exit when the ticker is stopped mid-flight.
            }
        });
        return new Stopper(cts);
    }

    private sealed class Stopper : IDisposable
    {
        private CancellationTokenSource cts;
        public Stopper(CancellationTokenSource cts) => this.cts = cts;
        public void Dispose()
        {
            // Cancel wakes the pending Delay so the loop exits. A tick already executing can still
            // finish after Dispose returns.
            cts.Cancel();
            cts.Dispose();
        }
    }
}
