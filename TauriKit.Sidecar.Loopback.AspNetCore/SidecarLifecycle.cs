/*
 * Lets a sidecar host be stopped from outside in two ways. One is a POST endpoint that requests
 * application stop. The other is a hosted service that stops the host once a given parent process
 * has exited or cannot be found. Both paths end in IHostApplicationLifetime.StopApplication.
 */
namespace TauriKit.Sidecar.Loopback;

using System.Diagnostics;
using System.ComponentModel;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

public static class SidecarLifecycle
{
  public static IEndpointConventionBuilder MapShutdown(this IEndpointRouteBuilder endpoints, string pattern = "/shutdown")
  {
    ArgumentNullException.ThrowIfNull(endpoints);
    ArgumentException.ThrowIfNullOrWhiteSpace(pattern);
    // The endpoint answers 202 because it only requests the stop; shutdown carries on after the
    // response.
    return endpoints.MapPost(pattern, context =>
    {
      context.RequestServices.GetRequiredService<IHostApplicationLifetime>().StopApplication();
      context.Response.StatusCode = StatusCodes.Status202Accepted;
      return Task.CompletedTask;
    });
  }

  public static IServiceCollection AddParentProcessWatch(this IServiceCollection services, int parentProcessId)
  {
    ArgumentNullException.ThrowIfNull(services);
    ArgumentOutOfRangeException.ThrowIfNegativeOrZero(parentProcessId);
    return services.AddHostedService(provider => new ParentProcessWatch(
      parentProcessId,
      provider.GetRequiredService<IHostApplicationLifetime>()));
  }
}

internal sealed class ParentProcessWatch : BackgroundService
{
  private readonly int parentProcessId;
  private readonly IHostApplicationLifetime lifetime;
  private readonly Func<int, Process?> find;

  public ParentProcessWatch(int parentProcessId, IHostApplicationLifetime lifetime, Func<int, Process?>? find = null)
  {
    this.parentProcessId = parentProcessId;
    this.lifetime = lifetime;
    this.find = find ?? Find;
  }

  protected override async Task ExecuteAsync(CancellationToken stoppingToken)
  {
    // A null result, meaning no such process or a PID now held by a newer process, is treated the
    // same as the parent having exited.
    using var parent = find(parentProcessId);
    if (parent is not null)
    {
      try
      {
        await parent.WaitForExitAsync(stoppingToken).ConfigureAwait(false);
      }
      catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
      {
        // Host shutdown is already under way, so there is nothing left to stop.
        return;
      }
    }
    if (!stoppingToken.IsCancellationRequested)
    {
      // The stop is deferred to ApplicationStarted so it does not cut into host startup. If the
      // host has already started, the registration runs the callback at once.
      lifetime.ApplicationStarted.Register(lifetime.StopApplication);
    }
  }

  internal static Process? Find(int id)
  {
    Process process;
    try
    {
      process = Process.GetProcessById(id);
    }
    catch (Exception error) when (error is ArgumentException or InvalidOperationException)
    {
      return null;
    }
    // A process that started after this one cannot be its parent, so the ID is taken to have been
    // reused by an unrelated process.
    if (StartedAfterThis(process))
    {
      process.Dispose();
      return null;
    }
    return process;
  }

  private static bool StartedAfterThis(Process process)
  {
    try
    {
      using var current = Process.GetCurrentProcess();
      return process.StartTime > current.StartTime;
    }
    catch (Exception error) when (error is InvalidOperationException or Win32Exception or NotSupportedException)
    {
      // When start times cannot be read, the process is kept, so the watch waits on it rather than
      // stopping the host.
      return false;
    }
  }
}
