/*
 * Wraps hosted services in a decorator that times their StartAsync and StopAsync calls and logs
 * the results. The extension method rewrites the service collection in place. It swaps each
 * IHostedService descriptor for a factory that builds the original service and hands it to the
 * wrapper, along with separate startup and shutdown loggers. Starts are logged only when slow;
 * stops are logged every time, as warnings when slow.
 */
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DalraDex.Host.Diagnostics;

/// <summary>
/// Per-hosted-service start/stop timing. Use <c>AddHostedServiceTiming()</c> immediately
/// after registering real <see cref="IHostedService"/> implementations.
/// </summary>
internal sealed class TimedHostedService : IHostedLifecycleService
{
    /// <summary>
    /// Precompiled log delegates with distinct event ids, so slow starts, slow stops and ordinary
    /// stops can be filtered separately.
    /// </summary>
    private static readonly Action<ILogger, string, long, Exception?> LogSlowStart =
        LoggerMessage.Define<string, long>(
            LogLevel.Warning,
            new EventId(2171, "HostedServiceSlowStart"),
            "Hosted service {Service} StartAsync took {ElapsedMs} ms");

    private static readonly Action<ILogger, string, long, Exception?> LogSlowStop =
        LoggerMessage.Define<string, long>(
            LogLevel.Warning,
            new EventId(2172, "HostedServiceSlowStop"),
            "Hosted service {Service} StopAsync took {ElapsedMs} ms (ISSUE-217 shutdown blocker candidate)");

    private static readonly Action<ILogger, string, long, Exception?> LogStop =
        LoggerMessage.Define<string, long>(
            LogLevel.Information,
            new EventId(2173, "HostedServiceStop"),
            "Hosted service {Service} StopAsync took {ElapsedMs} ms");

    private readonly IHostedService _inner;
    private readonly ILogger _startLogger;
    private readonly ILogger _stopLogger;
    private readonly TimeSpan _slowThreshold;
    private readonly string _name;

    public TimedHostedService(
        IHostedService inner,
        ILogger startLogger,
        ILogger stopLogger,
        TimeSpan? slowThreshold = null)
    {
        _inner = inner;
        _startLogger = startLogger;
        _stopLogger = stopLogger;
        // Elapsed time must strictly exceed this to count as slow: with the 2 s default, exactly
        // 2000 ms stays quiet, while 2500 ms logs a warning.
        _slowThreshold = slowThreshold ?? TimeSpan.FromSeconds(2);
        // The runtime type name of the wrapped instance, so log lines name the real service rather
        // than the wrapper.
        _name = _inner.GetType().Name;
    }

    /// <summary>
    /// The host calls these hooks on the wrapper because it implements the lifecycle interface.
    /// Each one forwards only when the inner service implements it too, and otherwise completes at
    /// once.
    /// </summary>
    public Task StartingAsync(CancellationToken ct)
        => _inner is IHostedLifecycleService life ? life.StartingAsync(ct) : Task.CompletedTask;

    public Task StartedAsync(CancellationToken ct)
        => _inner is IHostedLifecycleService life ? life.StartedAsync(ct) : Task.CompletedTask;

    public Task StoppingAsync(CancellationToken ct)
        => _inner is IHostedLifecycleService life ? life.StoppingAsync(ct) : Task.CompletedTask;

    public Task StoppedAsync(CancellationToken ct)
        => _inner is IHostedLifecycleService life ? life.StoppedAsync(ct) : Task.CompletedTask;

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        var sw = Stopwatch.GetTimestamp();
        // The finally block records timing even when the inner start throws or is cancelled, and
        // the exception still reaches the host.
        try
        {
            await _inner.StartAsync(cancellationToken);
        }
        finally
        {
            // Casting TotalMilliseconds to long truncates, so 2500.9 ms is logged as 2500.
            var elapsed = Stopwatch.GetElapsedTime(sw);
            if (elapsed > _slowThreshold)
            {
                LogSlowStart(_startLogger, _name, (long)elapsed.TotalMilliseconds, null);
            }
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        var sw = Stopwatch.GetTimestamp();
        try
        {
            await _inner.StopAsync(cancellationToken);
        }
        finally
        {
            var elapsed = Stopwatch.GetElapsedTime(sw);
            if (elapsed > _slowThreshold)
            {
                LogSlowStop(_stopLogger, _name, (long)elapsed.TotalMilliseconds, null);
            }
            else
            {
                // Unlike starts, fast stops are still logged at information level, so every
                // shutdown leaves a duration for each service.
                LogStop(_stopLogger, _name, (long)elapsed.TotalMilliseconds, null);
            }
        }
    }
}

public static class TimedHostedServiceExtensions
{
    /// <summary>Replaces each direct <see cref="IHostedService"/> registration with a timing wrapper.</summary>
    public static IServiceCollection AddHostedServiceTiming(this IServiceCollection services)
    {
        for (var i = 0; i < services.Count; i++)
        {
            var d = services[i];
            // Only descriptors registered directly as IHostedService are wrapped. A class
            // registered under its own type is left alone.
            if (d.ServiceType != typeof(IHostedService))
            {
                continue;
            }
            if (d.ImplementationType == typeof(TimedHostedService))
            {
                continue;
            }

            // Replacing at the same index keeps the registration order, which the host follows
            // when starting services, and keeps the original lifetime. The lambda captures the
            // original descriptor d.
            services[i] = ServiceDescriptor.Describe(
                typeof(IHostedService),
                sp =>
                {
                    var inner = CreateInner(sp, d);
                    var loggers = sp.GetRequiredService<ILoggerFactory>();
                    return new TimedHostedService(
                        inner,
                        loggers.CreateLogger("DalraDex.Host.StartupTiming"),
                        loggers.CreateLogger("DalraDex.Host.ShutdownTiming"));
                },
                d.Lifetime);
        }

        return services;
    }

    private static IHostedService CreateInner(IServiceProvider sp, ServiceDescriptor d)
    {
        // Tries each construction form in turn: a registered instance is reused, then a factory is
        // invoked, then a type is activated from the provider.
        if (d.ImplementationInstance is IHostedService existing)
        {
            return existing;
        }
        if (d.ImplementationFactory is not null)
        {
            return (IHostedService)d.ImplementationFactory(sp);
        }
        if (d.ImplementationType is not null)
        {
            return (IHostedService)ActivatorUtilities.CreateInstance(sp, d.ImplementationType);
        }
        throw new InvalidOperationException($"Cannot construct hosted service from descriptor {d.ServiceType}.");
    }
}
