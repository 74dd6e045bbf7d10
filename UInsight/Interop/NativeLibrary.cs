using System.Runtime.InteropServices;

namespace UInsight.Interop;

/// <summary>
/// P/Invoke binding to the native UInsight library. Both strings are static in the library: read, never freed.
/// </summary>
internal static partial class NativeLibrary
{
    private const string Library = "uinsight";

    /// <summary>
    /// A null pointer from either export becomes string.Empty, never null. The strings are only
    /// read, never freed.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "uinsight_version")]
    private static partial nint Version();

    [LibraryImport(Library, EntryPoint = "uinsight_error_message")]
    private static partial nint ErrorMessage(int status);

    /// <summary>
    /// Gets the PyInsight C++ upstream pin baked into the native library.
    /// </summary>
    public static string GetVersion() => Marshal.PtrToStringUTF8(Version()) ?? string.Empty;

    /// <summary>
    /// Gets the native library's message for a status code.
    /// </summary>
    public static string GetErrorMessage(int status) => Marshal.PtrToStringUTF8(ErrorMessage(status)) ?? string.Empty;
}
