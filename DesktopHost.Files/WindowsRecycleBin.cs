using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Runtime.Versioning;

namespace DesktopHost.Files;

[SupportedOSPlatform("windows")]
internal static partial class WindowsRecycleBin
{
    // Flags for IFileOperation::SetOperationFlags, named as the SDK names them.
    private const uint FofSilent = 4;               // no progress UI
    private const uint FofNoConfirmation = 16;      // do not confirm, e.g. about hidden files
    private const uint FofAllowUndo = 64;           // the move to the Recycle Bin is the undoable thing
    private const uint FofNoConfirmMkdir = 512;
    private const uint FofNoErrorUi = 1024;
    private const uint FofNoUi = FofSilent | FofNoConfirmation | FofNoErrorUi | FofNoConfirmMkdir;
    private const uint FofxRecycleOnDelete = 0x80000;
    private const uint FofxEarlyFailure = 0x100000;
    private const uint FofxAddUndoRecord = 0x20000000;
    // TSF_DELETE_RECYCLE_IF_POSSIBLE.
    internal const uint TsfDeleteRecycleIfPossible = 0x80;

    // CLSCTX_ALL.
    private const uint ClsctxAll = 0x17;

    private static readonly Guid FileOperationClsid = new("3AD05575-8857-4850-9277-11B85BDB8E09");

    private static readonly StrategyBasedComWrappers ComWrappers = new();

    public static void Move(string fullPath)
    {
        // The file operation runs on its own STA thread; the caller waits for it to finish.
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            try { MoveOnThisThread(fullPath); }
            catch (Exception exception) { failure = exception; }
        }) { IsBackground = true, Name = "DesktopHost.Files trash" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();

        // Errors from the worker thread are rethrown on the caller's thread. A TrashException or
        // FileNotFoundException passes through unchanged; anything else becomes a Refused
        // TrashException.
        if (failure is not null)
            throw failure is TrashException or FileNotFoundException ? failure : Wrap(failure);
    }

    private static void MoveOnThisThread(string fullPath)
    {
        // The runtime initialised COM for this thread as STA when it started, so no CoInitialize
        // call is needed here.
        var operation = Create<IFileOperation>(FileOperationClsid, typeof(IFileOperation).GUID);
        var item = ShellItem(fullPath);

        // Recycle without any UI, record the undo, and stop at the first failure.
        operation.SetOperationFlags(FofSilent | FofNoConfirmation | FofNoErrorUi | FofNoConfirmMkdir
            | FofAllowUndo | FofxRecycleOnDelete | FofxEarlyFailure | FofxAddUndoRecord);

        var sink = new RecycleOnlySink();
        // The sink is advised before anything is queued so it sees the whole operation. It is
        // unadvised in the finally, whatever throws.
        operation.Advise(sink, out uint cookie);
        try
        {
            // This only queues the delete; nothing happens until PerformOperations.
            operation.DeleteItem(item, 0);
            try { operation.PerformOperations(); }
            // A permanent delete the sink refused can surface here as a COMException; it is reported below.
            catch (COMException) when (sink.RefusedPermanentDelete) { }

            // PerformOperations can return success even when the operation was aborted, so the
            // aborted flag is read separately.
            operation.GetAnyOperationsAborted(out var aborted);

            // Checked before the aborted flag so that a refused permanent delete is reported as
            // NotRecyclable, not Refused.
            if (sink.RefusedPermanentDelete)
                throw new TrashException(TrashException.NotRecyclable,
                    "The item can't go to the Recycle Bin (it may be too large, or its drive has no Recycle Bin), " +
                    "so it was not deleted.");

            // An aborted operation, or an item still in place, means nothing went to the Recycle Bin.
            if (aborted || File.Exists(fullPath) || Directory.Exists(fullPath))
                throw new TrashException(TrashException.Refused, "Windows did not move the item to the Recycle Bin.");
        }
        finally { operation.Unadvise(cookie); }
    }

    private static TrashException Wrap(Exception exception) =>
        new(TrashException.Refused, "Windows did not move the item to the Recycle Bin.", exception);

    private static IShellItem ShellItem(string path)
    {
        // No binding context, and IShellItem's own IID.
        var hresult = SHCreateItemFromParsingName(path, 0, typeof(IShellItem).GUID, out var item);
        // A negative HRESULT is a failure.
        if (hresult < 0)
        {
            // A path that has gone is reported as missing rather than as the shell's error.
            if (!File.Exists(path) && !Directory.Exists(path)) throw new FileNotFoundException("Nothing is at this path.", path);
            Marshal.ThrowExceptionForHR(hresult);
        }
        return Wrapped<IShellItem>(item);
    }

    private static T Create<T>(Guid clsid, Guid iid) where T : class
    {
        Marshal.ThrowExceptionForHR(CoCreateInstance(clsid, 0, ClsctxAll, iid, out var instance));
        return Wrapped<T>(instance);
    }

    private static T Wrapped<T>(nint pointer) where T : class
    {
        // The pointer is released even when the wrapping throws.
        try { return (T)ComWrappers.GetOrCreateObjectForComInstance(pointer, CreateObjectFlags.None); }
        // The wrapper holds its own reference to the pointer.
        finally { Marshal.Release(pointer); }
    }

    [LibraryImport("ole32.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static unsafe partial int CoCreateInstance(
        in Guid rclsid, nint pUnkOuter, uint dwClsContext, in Guid riid, out nint ppv);

    [LibraryImport("shell32.dll", StringMarshalling = StringMarshalling.Utf16)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static unsafe partial int SHCreateItemFromParsingName(
        string pszPath, nint pbc, in Guid riid, out nint ppv);
}
