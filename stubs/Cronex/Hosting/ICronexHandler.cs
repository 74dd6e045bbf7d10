// A small replacement of the Cronex package, which no registry here serves: only the members Filer calls, on Cronos.
namespace Cronex.Hosting;

/// <summary>A class whose <see cref="HandleAsync"/> runs on each fire of the trigger it is registered under.</summary>
public interface ICronexHandler
{
    Task HandleAsync(TriggerContext context, CancellationToken cancellationToken);
}
