/*
 * Declares the Windows shell's item, file-operation and progress-sink interfaces for
 * source-generated COM interop, plus a sink that stops any delete the shell will not send to the
 * Recycle Bin. A caller registers the sink with Advise, queues items with DeleteItem and runs them
 * with PerformOperations; the shell then calls PreDeleteItem once per item before acting on it.
 * Cancelling stops the whole operation, and the sink's flag tells that refusal apart from other
 * failures, which GetAnyOperationsAborted alone cannot.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace DesktopHost.Files;

// The shell's COM interfaces that WindowsRecycleBin drives, in their vtable order; only the methods it calls are
// typed, the others hold their slots. Windows only.

[GeneratedComInterface]
[Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe")]
internal partial interface IShellItem
{
    /// <summary>
    /// Slots follow IUnknown's three, which the generator supplies; removing or reordering any
    /// declaration here shifts every later call onto the wrong native method.
    /// </summary>
    void BindToHandler(nint pbc, in Guid bhid, in Guid riid, out nint ppv);
    void GetParent(out nint ppsi);
    void GetDisplayName(uint sigdnName, out nint ppszName);
    void GetAttributes(uint sfgaoMask, out uint psfgaoAttribs);
    void Compare(nint psi, uint hint, out int piOrder);
}

[GeneratedComInterface]
[Guid("947aab5f-0a5c-4c13-b4d6-4bf7836fc9f8")]
internal partial interface IFileOperation
{
    /// <summary>
    /// The returned cookie is what Unadvise needs to detach the same sink.
    /// </summary>
    void Advise(IFileOperationProgressSink pfops, out uint pdwCookie);
    void Unadvise(uint dwCookie);
    void SetOperationFlags(uint dwOperationFlags);
    void SetProgressMessage(nint pszMessage);
    void SetProgressDialog(nint popd);
    void SetProperties(nint pproparray);
    void SetOwnerWindow(nint hwndOwner);
    void ApplyPropertiesToItem(nint psiItem);
    void ApplyPropertiesToItems(nint punkItems);
    void RenameItem(nint psiItem, nint pszNewName, nint pfopsItem);
    void RenameItems(nint pUnkItems, nint pszNewName);
    void MoveItem(nint psiItem, nint psiDestinationFolder, nint pszNewName, nint pfopsItem);
    void MoveItems(nint punkItems, nint psiDestinationFolder);
    void CopyItem(nint psiItem, nint psiDestinationFolder, nint pszCopyName, nint pfopsItem);
    void CopyItems(nint punkItems, nint psiDestinationFolder);
    /// <summary>
    /// Only queues the item; nothing is deleted, and no sink callback fires, until
    /// PerformOperations runs.
    /// </summary>
    void DeleteItem(IShellItem psiItem, nint pfopsItem);
    void DeleteItems(nint punkItems);
    void NewItem(nint psiDestinationFolder, uint dwFileAttributes, nint pszName, nint pszTemplateName, nint pfopsItem);
    void PerformOperations();
    /// <summary>
    /// The native BOOL is four bytes, hence the explicit marshalling; it is true when the sink's
    /// cancel or the user stopped any item.
    /// </summary>
    void GetAnyOperationsAborted([MarshalAs(UnmanagedType.Bool)] out bool pfAnyOperationsAborted);
}

[GeneratedComInterface]
[Guid("04b0f1a7-9490-44bc-96e1-4296a31252e2")]
internal partial interface IFileOperationProgressSink
{
    /// <summary>
    /// PreserveSig makes each method return its HRESULT directly instead of throwing, so the sink's
    /// code reaches the shell unchanged.
    /// </summary>
    [PreserveSig] int StartOperations();
    [PreserveSig] int FinishOperations(int hrResult);
    [PreserveSig] int PreRenameItem(uint dwFlags, nint psiItem, nint pszNewName);
    [PreserveSig] int PostRenameItem(uint dwFlags, nint psiItem, nint pszNewName, int hrRename, nint psiNewlyCreated);
    [PreserveSig] int PreMoveItem(uint dwFlags, nint psiItem, nint psiDestinationFolder, nint pszNewName);
    [PreserveSig] int PostMoveItem(uint dwFlags, nint psiItem, nint psiDestinationFolder, nint pszNewName, int hrMove, nint psiNewlyCreated);
    [PreserveSig] int PreCopyItem(uint dwFlags, nint psiItem, nint psiDestinationFolder, nint pszNewName);
    [PreserveSig] int PostCopyItem(uint dwFlags, nint psiItem, nint psiDestinationFolder, nint pszNewName, int hrCopy, nint psiNewlyCreated);
    [PreserveSig] int PreDeleteItem(uint dwFlags, nint psiItem);
    [PreserveSig] int PostDeleteItem(uint dwFlags, nint psiItem, int hrDelete, nint psiNewlyCreated);
    [PreserveSig] int PreNewItem(uint dwFlags, nint psiDestinationFolder, nint pszNewName);
    [PreserveSig] int PostNewItem(uint dwFlags, nint psiDestinationFolder, nint pszNewName, nint pszTemplateName, uint dwFileAttributes, int hrNew, nint psiNewItem);
    [PreserveSig] int UpdateProgress(uint iWorkTotal, uint iWorkSoFar);
    [PreserveSig] int ResetTimer();
    [PreserveSig] int PauseTimer();
    [PreserveSig] int ResumeTimer();
}

// Lets a delete through only when the shell says it will recycle; a delete that would be permanent is refused and
// remembered, so the caller can tell "not recyclable" from other failures.
[GeneratedComClass]
internal sealed partial class RecycleOnlySink : IFileOperationProgressSink
{
    /// <summary>
    /// S_OK tells the shell to go ahead with the step.
    /// </summary>
    private const int Ok = 0;
    // COPYENGINE_E_USER_CANCELLED: the operation stops without an error dialog.
    private const int Cancelled = unchecked((int)0x80270000);

    /// <summary>
    /// Only ever set to true, so it stays set for the rest of the sink's life.
    /// </summary>
    public bool RefusedPermanentDelete { get; private set; }

    public int PreDeleteItem(uint dwFlags, nint psiItem)
    {
        // The shell sets this flag bit only when it will recycle the item, e.g. a file too large
        // for the bin arrives without it and is cancelled.
        if ((dwFlags & WindowsRecycleBin.TsfDeleteRecycleIfPossible) != 0) return Ok;
        RefusedPermanentDelete = true;
        return Cancelled;
    }

    /// <summary>
    /// Every other callback answers S_OK so renames, moves, copies, new items and progress proceed
    /// untouched.
    /// </summary>
    public int StartOperations() => Ok;
    public int FinishOperations(int hrResult) => Ok;
    public int PreRenameItem(uint dwFlags, nint psiItem, nint pszNewName) => Ok;
    public int PostRenameItem(uint dwFlags, nint psiItem, nint pszNewName, int hrRename, nint psiNewlyCreated) => Ok;
    public int PreMoveItem(uint dwFlags, nint psiItem, nint psiDestinationFolder, nint pszNewName) => Ok;
    public int PostMoveItem(uint dwFlags, nint psiItem, nint psiDestinationFolder, nint pszNewName, int hrMove, nint psiNewlyCreated) => Ok;
    public int PreCopyItem(uint dwFlags, nint psiItem, nint psiDestinationFolder, nint pszNewName) => Ok;
    public int PostCopyItem(uint dwFlags, nint psiItem, nint psiDestinationFolder, nint pszNewName, int hrCopy, nint psiNewlyCreated) => Ok;
    /// <summary>
    /// hrDelete is ignored; a failed recycle is not recorded as a refused permanent delete.
    /// </summary>
    public int PostDeleteItem(uint dwFlags, nint psiItem, int hrDelete, nint psiNewlyCreated) => Ok;
    public int PreNewItem(uint dwFlags, nint psiDestinationFolder, nint pszNewName) => Ok;
    public int PostNewItem(uint dwFlags, nint psiDestinationFolder, nint pszNewName, nint pszTemplateName, uint dwFileAttributes, int hrNew, nint psiNewItem) => Ok;
    public int UpdateProgress(uint iWorkTotal, uint iWorkSoFar) => Ok;
    public int ResetTimer() => Ok;
    public int PauseTimer() => Ok;
    public int ResumeTimer() => Ok;
}
