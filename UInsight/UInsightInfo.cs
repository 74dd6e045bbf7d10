using UInsight.Interop;

namespace UInsight;

/// <summary>
/// Build-time metadata embedded by the native library.
/// </summary>
public static class UInsightInfo
{
    /// <summary>
    /// Gets the PyInsight C++ upstream pin baked into the native library.
    /// </summary>
    public static string Version => NativeLibrary.GetVersion();
}
