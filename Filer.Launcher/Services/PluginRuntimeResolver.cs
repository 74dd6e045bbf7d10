using System.IO;

namespace Filer.Launcher.Services;

/// <summary>The command that launches a staged plugin sidecar under the resolved host runtime.</summary>
/// <param name="Command">The full command line.</param>
/// <param name="ElectronAsNode">True when the command is the electron binary and needs <c>ELECTRON_RUN_AS_NODE=1</c>.</param>
public sealed record PluginRuntimeCommand(string Command, bool ElectronAsNode);

/// <summary>
/// Resolves the command that launches plugin sidecars.
/// </summary>
/// <remarks>
/// A valid node runtime store, with the host's plugin sidecar present, wins.
/// Otherwise the command is <c>UiSlots.ResolvePluginRuntimeCommand</c>, run as electron
/// with ELECTRON_RUN_AS_NODE=1.
/// </remarks>
public static class PluginRuntimeResolver
{
	public static readonly string HostSidecarRelativePath =
		Path.Combine("plugin-runtime", "plugin-sidecar.js");

	public static PluginRuntimeCommand? Resolve(
		string componentsDir, Models.ComponentState state)
	{
		var hostSidecarPath = Path.Combine(componentsDir, "host", HostSidecarRelativePath);
		// The node store is used only for a parsed "node" runtime whose host sidecar file exists;
		// anything else falls back to electron.
		if (RuntimeStores.Parse(state.Host.Runtime) is var (runtime, releaseID)
			&& runtime == "node"
			&& File.Exists(hostSidecarPath))
		{
			var storeDir = RuntimeStores.StoreDir(componentsDir, runtime, releaseID);
			// An invalid store also falls through to the electron command instead of returning
			// null.
			if (RuntimeStores.IsValid(storeDir, runtime))
			{
				var nodePath = Path.Combine(storeDir, RuntimeStores.Sentinel(runtime));
				// Both paths are quoted so that spaces survive in the command line.
				return new PluginRuntimeCommand($"\"{nodePath}\" \"{hostSidecarPath}\"", false);
			}
		}

		var command = UiSlots.ResolvePluginRuntimeCommand(componentsDir, state);
		return command is null ? null : new PluginRuntimeCommand(command, true);
	}
}
