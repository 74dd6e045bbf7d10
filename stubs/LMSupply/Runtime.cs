// A small replacement of the LMSupply package, which no registry here serves: its stand-in models run on the CPU, so detection only reads what the OS tells.
using System.Runtime.InteropServices;

namespace LMSupply.Runtime;

public enum GpuVendor
{
    Unknown,
    Nvidia,
    Amd,
    Intel,
    Apple,
}

public sealed class GpuInfo
{
    public GpuVendor Vendor { get; init; }

    public string? DeviceName { get; init; }

    public long TotalMemoryMB { get; init; }

    public long? FreeMemoryBytes { get; init; }

    public long? EffectiveAvailableBytes { get; init; }

    public ExecutionProvider RecommendedProvider { get; init; } = ExecutionProvider.Cpu;

    public string? CudaComputeCapability { get; init; }

    public bool DirectMLSupported { get; init; }

    public bool CoreMLSupported { get; init; }

    public bool IsIntegrated { get; init; }
}

public static class GpuDetector
{
    /// <summary>
    /// The NVIDIA GPU the Linux driver lists under <c>/proc/driver/nvidia/gpus</c>; null elsewhere. The stand-in
    /// models use no GPU either way, so the recommended provider stays the CPU.
    /// </summary>
    public static GpuInfo? DetectPrimaryGpu()
    {
        const string root = "/proc/driver/nvidia/gpus";
        if (!OperatingSystem.IsLinux() || !Directory.Exists(root))
        {
            return null;
        }
        foreach (var info in Directory.EnumerateFiles(root, "information", SearchOption.AllDirectories))
        {
            var model = File.ReadLines(info).FirstOrDefault(l => l.StartsWith("Model:", StringComparison.Ordinal));
            if (model is not null)
            {
                return new GpuInfo { Vendor = GpuVendor.Nvidia, DeviceName = model["Model:".Length..].Trim() };
            }
        }
        return null;
    }
}

public static class EnvironmentDetector
{
    public static string GetEnvironmentSummary()
        => $"{RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture}), {RuntimeInformation.FrameworkDescription}, "
            + $"{Environment.ProcessorCount} logical CPUs; LMSupply stand-in runtime (CPU only, no model weights).";
}
