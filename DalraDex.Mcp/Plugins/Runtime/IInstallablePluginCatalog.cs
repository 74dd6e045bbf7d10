/*
 * Asynchronous, cancellable listing of installable plugins, returned as a read-only list.
 */
namespace DalraDex.Mcp.Plugins.Runtime;

public interface IInstallablePluginCatalog
{
    Task<IReadOnlyList<InstallablePlugin>> ListInstallableAsync(CancellationToken ct);
}
