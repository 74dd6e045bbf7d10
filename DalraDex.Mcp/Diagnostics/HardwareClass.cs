/*
 * Sorts the running machine into three coarse labels: execution provider, memory bucket and GPU
 * class. The label sets are the static arrays on the record. Of takes the provider label from the
 * caller's active providers and adds memory and GPU labels computed once under a lock and cached.
 * A supplied detectGpu delegate neither reads nor writes that cache.
 */
using LMSupply.Runtime;

namespace DalraDex.Mcp.Diagnostics;

public sealed record HardwareClass(string ExecutionProvider, string MemoryBucket, string GpuClass)
{
	public static readonly string[] ExecutionProviders = ["cuda", "directml", "cpu", "other", "unknown"];
	public static readonly string[] MemoryBuckets = ["lt8gb", "8to16gb", "16to32gb", "ge32gb"];
	public static readonly string[] GpuClasses = ["none", "integrated", "dedicated", "unknown"];

	private static readonly object Gate = new();
	private static (string MemoryBucket, string GpuClass)? _machine;

	public static string ExecutionProviderOf(IReadOnlyCollection<string>? activeProviders)
	{
		if (activeProviders is null)
			return "unknown";
		// Blank names are dropped first, so a non-null collection of only blanks counts as "cpu",
		// while null means "unknown".
		string[] names = [.. activeProviders.Where(n => !string.IsNullOrWhiteSpace(n))];
		bool Has(string part) => names.Any(n => n.Contains(part, StringComparison.OrdinalIgnoreCase));
		if (names.Length == 0) return "cpu";
		// CUDA is tested before CPU, so ["CUDAExecutionProvider","CPUExecutionProvider"] yields
		// "cuda".
		if (Has("cuda") || Has("tensorrt")) return "cuda";
		if (Has("directml") || Has("dml")) return "directml";
		// Only when every name mentions cpu; a mix like ["cpu","openvino"] falls through to
		// "other".
		if (names.All(n => n.Contains("cpu", StringComparison.OrdinalIgnoreCase))) return "cpu";
		return "other";
	}

	/// <summary>
	/// Upper bounds are exclusive: exactly 8 GiB gives "8to16gb", 12 GiB also "8to16gb".
	/// </summary>
	public static string MemoryBucketOf(long totalBytes) =>
		totalBytes switch
		{
			< 8L * 1024 * 1024 * 1024 => "lt8gb",
			< 16L * 1024 * 1024 * 1024 => "8to16gb",
			< 32L * 1024 * 1024 * 1024 => "16to32gb",
			_ => "ge32gb",
		};

	public static string GpuClassOf(GpuInfo? primary) =>
		primary is null ? "none" : primary.IsIntegrated ? "integrated" : "dedicated";

	public static HardwareClass Of(IReadOnlyCollection<string>? activeProviders, Func<GpuInfo?>? detectGpu = null)
	{
		(string machineMemory, string machineGpu) = GetMachineSignals(detectGpu);
		return new HardwareClass(ExecutionProviderOf(activeProviders), machineMemory, machineGpu);
	}

	private static (string MemoryBucket, string GpuClass) GetMachineSignals(Func<GpuInfo?>? detectGpu)
	{
		lock (Gate)
		{
			if (_machine is not null && detectGpu is null)
				return _machine.Value;

			// Uses the GC's view of total available memory.
			string memoryBucket = MemoryBucketOf(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes);
			string gpuClass;
			try
			{
				GpuInfo? gpu = (detectGpu ?? (() => GpuDetector.DetectPrimaryGpu()))();
				gpuClass = GpuClassOf(gpu);
			}
			catch (Exception)
			{
				// Any detection failure degrades only the GPU label; the memory bucket is still
				// returned.
				gpuClass = "unknown";
			}

			if (detectGpu is not null)
				return (memoryBucket, gpuClass);

			_machine = (memoryBucket, gpuClass);
			return _machine.Value;
		}
	}
}
