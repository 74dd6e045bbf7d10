/*
 * Lists the processes that hold a file open on Windows, using a Restart Manager session. The
 * absolute path is registered as the session's only resource. The holder list is fetched in two
 * steps: a sizing call, then a call that fills the array. Each holder becomes "name (pid)". Any
 * failure, and any platform other than Windows, gives an empty list instead of an exception.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace DesktopHost.Files;

public static class FileLockHolders
{
    /// <summary>
    /// The result the sizing call of RmGetList must give for the lookup to go on; any other result
    /// ends it with an empty list.
    /// </summary>
    private const int ErrorMoreData = 234;
    /// <summary>
    /// Widths of the native name buffers; the marshalled string fields add one character for the
    /// terminating null.
    /// </summary>
    private const int CchRmMaxAppName = 255;
    private const int CchRmMaxSvcName = 63;

    public static IReadOnlyList<string> Describe(string path)
    {
        if (!OperatingSystem.IsWindows()) return Array.Empty<string>();

        // Every exception from the Windows path is caught here, so a caller only ever gets a list,
        // possibly empty.
        try { return DescribeWindows(path); }
        catch (Exception) { return Array.Empty<string>(); }
    }

    [SupportedOSPlatform("windows")]
    private static List<string> DescribeWindows(string path)
    {
        var found = new List<string>();
        // Gives each call its own random session key.
        var key = Guid.NewGuid().ToString("N");
        // A nonzero result means no session was opened, so it returns before the try and never
        // reaches RmEndSession.
        if (RmStartSession(out var session, 0, key) != 0) return found;
        try
        {
            var files = new[] { Path.GetFullPath(path) };
            if (RmRegisterResources(session, (uint)files.Length, files, 0, null, 0, null) != 0)
                return found;

            uint needed, count = 0, reasons = 0;
            // This first call passes no array and a capacity of 0, so it only reports in needed
            // how many entries there are.
            if (RmGetList(session, out needed, ref count, null, ref reasons) != ErrorMoreData || needed == 0) return found;

            var info = new RmProcessInfo[needed];
            // On input, count gives the array's capacity; on return it holds the number of entries
            // filled, which bounds the loop below.
            count = needed;
            if (RmGetList(session, out _, ref count, info, ref reasons) != 0) return found;

            for (var i = 0; i < count; i++)
            {
                var id = info[i].Process.ProcessId;
                var name = info[i].AppName;
                // With no application name, the live process name is looked up instead. A process
                // whose id can no longer be found shows as "exited", for example "exited (4120)".
                if (string.IsNullOrWhiteSpace(name))
                {
                    try { name = System.Diagnostics.Process.GetProcessById(id).ProcessName; }
                    catch (ArgumentException) { name = "exited"; }
                    catch (InvalidOperationException) { name = "exited"; }
                }
                found.Add($"{name} ({id})");
            }
        }
        finally { RmEndSession(session); }

        return found;
    }

    /// <summary>
    /// Field order, widths and the Unicode char set must match the native record, or every later
    /// entry in the array is read at the wrong offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RmProcessInfo
    {
        public RmUniqueProcess Process;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CchRmMaxAppName + 1)]
        public string AppName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CchRmMaxSvcName + 1)]
        public string ServiceShortName;
        public int ApplicationType;
        public uint AppStatus;
        public uint TsSessionId;
        [MarshalAs(UnmanagedType.Bool)] public bool Restartable;
    }

    /// <summary>
    /// A process is identified by its id together with its start time.
    /// </summary>
    private struct RmUniqueProcess
    {
        public int ProcessId;
        public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
    }

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int RmStartSession(out uint sessionHandle, int sessionFlags, string sessionKey);

    [DllImport("rstrtmgr.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int RmEndSession(uint sessionHandle);

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int RmRegisterResources(
        uint sessionHandle, uint fileCount, string[] fileNames,
        uint applicationCount, [In] RmUniqueProcess[]? applications,
        uint serviceCount, string[]? serviceNames);

    [DllImport("rstrtmgr.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int RmGetList(
        uint sessionHandle, out uint procInfoNeeded,
        ref uint procInfo, [In, Out] RmProcessInfo[]? affectedApps, ref uint rebootReasons);
}
