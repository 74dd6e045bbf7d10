// A small replacement of the Cronex package, which no registry here serves: only the members Filer calls, on Cronos.
using System.Collections.Concurrent;

namespace Cronex;

/// <summary>
/// Tick-driven scheduler: once a second it fires every trigger whose next fire time has come, one run
/// per trigger at a time. A fire missed while the scheduler was not running is not caught up.
/// </summary>
public sealed class CronexScheduler : IAsyncDisposable
{
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(1);

    private readonly ConcurrentDictionary<string, CronexTrigger> _triggers = new();
    private readonly ConcurrentDictionary<Task, byte> _running = new();
    private readonly CancellationTokenSource _lifetime = new();
    private CancellationTokenSource? _ticking;
    private Task? _loop;

    /// <summary>Raised when a handler throws.</summary>
    public event Action<TriggerContext, Exception>? TriggerFailed;

    /// <summary>Adds or replaces a trigger. Throws <see cref="FormatException"/> for an invalid expression.</summary>
    public void Register(
        string triggerId,
        string cronExpression,
        Func<TriggerContext, CancellationToken, Task> handler,
        DateTimeOffset? startFrom = null)
    {
        var expression = CronexExpression.Parse(cronExpression);
        _triggers[triggerId] = new CronexTrigger(
            triggerId, expression, handler, expression.GetNextOccurrence(startFrom ?? DateTimeOffset.UtcNow));
    }

    public bool Unregister(string triggerId) => _triggers.TryRemove(triggerId, out _);

    public CronexTrigger? GetTrigger(string triggerId) =>
        _triggers.TryGetValue(triggerId, out var trigger) ? trigger : null;

    public void Start()
    {
        if (_loop is not null)
        {
            return;
        }

        _ticking = new CancellationTokenSource();
        _loop = RunAsync(_ticking.Token);
    }

    /// <summary>Stops firing, then waits for the handlers still running.</summary>
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        if (_ticking is { } ticking && _loop is { } loop)
        {
            await ticking.CancelAsync().ConfigureAwait(false);
            await loop.ConfigureAwait(false);
            ticking.Dispose();
            _ticking = null;
            _loop = null;
        }

        await Task.WhenAll(_running.Keys).WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        await _lifetime.CancelAsync().ConfigureAwait(false);
        try
        {
            await StopAsync().ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Handlers report their own failures through TriggerFailed.
        }

        _lifetime.Dispose();
    }

    private async Task RunAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(Tick);
        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                var now = DateTimeOffset.UtcNow;
                foreach (var trigger in _triggers.Values)
                {
                    if (trigger.Running || trigger.NextFireTime is not { } due || due > now)
                    {
                        continue;
                    }

                    trigger.Running = true;
                    var next = trigger.Expression.GetNextOccurrence(due);
                    trigger.NextFireTime = next <= now ? trigger.Expression.GetNextOccurrence(now) : next;
                    var context = new TriggerContext { TriggerId = trigger.Id, FireCount = ++trigger.FireCount };
                    var run = FireAsync(trigger, context);
                    _running.TryAdd(run, 0);
                    _ = run.ContinueWith(t => _running.TryRemove(t, out _), TaskScheduler.Default);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    private async Task FireAsync(CronexTrigger trigger, TriggerContext context)
    {
        try
        {
            await Task.Run(() => trigger.Handler(context, _lifetime.Token)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            TriggerFailed?.Invoke(context, ex);
        }
        finally
        {
            trigger.Running = false;
        }
    }
}
