// A small replacement of the FastFind package, which no registry here serves: only the members Filer calls.
using FastFind.Interfaces;
using Microsoft.Extensions.Logging;

namespace FastFind;

public static class FastFinder
{
    public static ISearchEngine CreateSearchEngine(ILoggerFactory loggerFactory) =>
        new FileIndexEngine(loggerFactory.CreateLogger<FileIndexEngine>());

    public static PlatformType GetCurrentPlatform() =>
        OperatingSystem.IsWindows() ? PlatformType.Windows
        : OperatingSystem.IsLinux() ? PlatformType.Linux
        : OperatingSystem.IsMacOS() ? PlatformType.macOS
        : PlatformType.Unknown;

    /// <summary>The engine walks with System.IO and watches with FileSystemWatcher, which these platforms have.</summary>
    public static SystemValidation ValidateSystem() => new(GetCurrentPlatform() != PlatformType.Unknown);
}

public sealed record SystemValidation(bool IsSupported);
