using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using SystemHarness;

namespace DalraDex.Cli.Infrastructure;

/// <summary>
/// Adds an OS-specific SystemHarness implementation to a service collection via reflection,
/// so the CLI does not depend on the OS-specific assembly at compile time and runs unchanged
/// on platforms where it is absent.
/// </summary>
internal static class PlatformServices
{
    private const string AssemblyName = "SystemHarness.Windows";
    private const string Namespace = "SystemHarness.Windows";

    public static bool TryAddWindowsClipboard(IServiceCollection services)
        => TryAddService(services, typeof(IClipboard), "WindowsClipboard");

    public static bool TryAddWindowsScreen(IServiceCollection services)
        => TryAddService(services, typeof(IScreen), "WindowsScreen");

    /// <remarks>
    /// <c>WindowsOcr</c> is created through the service provider's own parameter resolution,
    /// so its constructor arguments are satisfied by DI.
    /// </remarks>
    public static bool TryAddWindowsOcr(IServiceCollection services)
    {
        // The platform check comes first, so other systems never attempt the assembly load.
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        System.Reflection.Assembly assembly;
        try
        {
            assembly = System.Reflection.Assembly.Load(AssemblyName);
        }
        catch (FileNotFoundException)
        {
            return false;
        }

        // GetType returns null rather than throwing when the type is absent. A missing class
        // therefore just reports false.
        var implType = assembly.GetType($"{Namespace}.WindowsOcr");
        if (implType is null)
        {
            return false;
        }

        var serviceType = typeof(IOcr);
        services.TryAddSingleton(serviceType, sp => Microsoft.Extensions.DependencyInjection.ActivatorUtilities.CreateInstance(sp, implType));
        return true;
    }

    private static bool TryAddService(IServiceCollection services, Type serviceType, string className)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        System.Reflection.Assembly assembly;
        try
        {
            assembly = System.Reflection.Assembly.Load(AssemblyName);
        }
        catch (FileNotFoundException)
        {
            return false;
        }

        var implType = assembly.GetType($"{Namespace}.{className}");
        if (implType is null)
        {
            return false;
        }

        // TryAdd leaves an existing registration for the service type in place. True means the
        // implementation was found, not necessarily that it was the one registered.
        services.TryAddSingleton(serviceType, implType);
        return true;
    }
}
