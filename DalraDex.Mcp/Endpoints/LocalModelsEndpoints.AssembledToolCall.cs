using System.Diagnostics;
using System.Text;
using LMSupply.Generator.Models;

namespace DalraDex.Mcp.Endpoints;

public static partial class LocalModelsEndpoints
{
    /// <summary>
    /// Terminal streaming chat event: the finish reason, whether the model reported it,
    /// token usage and generation timings.
    /// </summary>
    internal sealed partial record FinishEvent : ChatStreamEvent
    {
        /// <summary>
        /// Out parameters follow the order FinishReason, ModelReported, Usage, Timings; positional
        /// deconstruction depends on it.
        /// </summary>
        public void Deconstruct(out string FinishReason, out bool ModelReported, out ChatTokenUsage Usage, out GenerationTimings Timings)
        {
            FinishReason = this.FinishReason;
            ModelReported = this.ModelReported;
            Usage = this.Usage;
            Timings = this.Timings;
        }
    }

    internal readonly record struct AssembledToolCall(string Id, string Name, string Arguments);

    private sealed class ToolCallBuilder
    {
        public string? Id;
        public string? Name;
        public readonly StringBuilder Arguments = new();
    }

    /// <summary>
    /// Fires <paramref name="onStall"/> once when no progress has been recorded for
    /// <paramref name="threshold"/>; recording progress re-arms it. Unless
    /// <paramref name="startTimer"/> is false, a timer polls every 15 s until
    /// <c>Dispose()</c>.
    /// </summary>
    internal sealed class GenerationStallWatch : IDisposable
    {
        private readonly TimeSpan _threshold;
        private readonly Action<TimeSpan> _onStall;
        private readonly Timer? _timer;
        /// <summary>
        /// The clock starts at construction, so a generation that never progresses stalls one
        /// threshold after the watch is created.
        /// </summary>
        private long _lastProgress = Stopwatch.GetTimestamp();
        // Re-arm latch: reset by TouchAt so a generation that stalls again after recovery gets
        // a fresh report instead of being swallowed by the one-shot guard.
        private int _reported;

        internal GenerationStallWatch(TimeSpan threshold, Action<TimeSpan> onStall, bool startTimer = true)
        {
            _threshold = threshold;
            _onStall = onStall;
            if (startTimer)
                _timer = new Timer(_ => CheckAt(Stopwatch.GetTimestamp()),
                    null, TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15));
        }

        /// <summary>
        /// The same as TouchAt with the current time. It also clears the latch so a later stall is
        /// reported again.
        /// </summary>
        internal void Touch() { Interlocked.Exchange(ref _lastProgress, Stopwatch.GetTimestamp()); Interlocked.Exchange(ref _reported, 0); }

        /// <summary>Records progress at the given Stopwatch timestamp.</summary>
        internal void TouchAt(long timestamp) { Interlocked.Exchange(ref _lastProgress, timestamp); Interlocked.Exchange(ref _reported, 0); }

        /// <summary>Fires <see cref="_onStall"/> once if at least the threshold has elapsed since
        /// the last progress, measured at the given Stopwatch timestamp, and returns whether the
        /// stall fired.</summary>
        internal bool CheckAt(long nowTimestamp)
        {
            var elapsed = Stopwatch.GetElapsedTime(Interlocked.Read(ref _lastProgress), nowTimestamp);
            // The threshold is tested first so the latch is not used up early. The
            // compare-exchange lets only one concurrent caller fire per stall.
            if (elapsed < _threshold || Interlocked.CompareExchange(ref _reported, 1, 0) != 0) return false;
            _onStall(elapsed);
            return true;
        }

        public void Dispose() => _timer?.Dispose();
    }
}
